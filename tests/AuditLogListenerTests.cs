/*
 * Starts the audit log listener as a separate mono process from a temporary copy of its build
 * output, feeds it UDP datagrams or TCP connections on a free port, and checks the lines it prints
 * or writes to its log file; three tests call the listener, installer and service classes
 * in-process instead. CopyListener prepares each copy's config, Run starts a process and gathers
 * its standard output into a shared list, and Printed polls that list. The process tests wait for
 * the header row or a log entry before sending, and stop the process in a finally block so a
 * failed assertion leaves nothing running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using AuditLogListener;
using Xunit;
using Listener = AuditLogListener.Listeners.AuditLogListener;

namespace BackEnd.Tests
{
    public class AuditLogListenerTests
    {
        /// <summary>
        /// A complete message: comma-separated key:value pairs, the last of which holds a quoted
        /// run of space-separated key:value pairs.
        /// </summary>
        private const string Message = "vendor:RSA, product:Archer, version:1.0, ArcherVersion:6.9,ArcherInstance:Inst1,LogSourceIdentifier:Src1,eventtime:2026-12-14T10:00,eventid:42, ArcherLog:\" UserId:5 UserName:bob LogDate:2026-12-14 MethodName:Login InputParameter:user=bob OutputValues:token Success:True\"";
        /// <summary>
        /// The fifteen values of Message in order, each followed by a pipe, matching the fifteen
        /// columns of the header row the listener prints first.
        /// </summary>
        private const string Parsed = "RSA|Archer|1.0|6.9|Inst1|Src1|2026-12-14T10:00|42|5|bob|2026-12-14|Login|user=bob|token|True|";

        /// <summary>
        /// Copies the listener's output folder, with the given port and isTcp in its App.config.
        /// </summary>
        private static string CopyListener(int port, bool isTcp)
        {
            var source = AppDomain.CurrentDomain.BaseDirectory;
            // A new folder per call, named with a GUID in N format (32 hex digits, no hyphens),
            // keeps concurrent tests from sharing a config or a log directory.
            var folder = Path.Combine(Path.GetTempPath(), "AuditLogListener-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var name in new[] { "AuditLogListener.exe", "EVREREN.Integration.Common.dll", "NLog.dll" })
            {
                File.Copy(Path.Combine(source, name), Path.Combine(folder, name));
            }
            // Renamed to NLog.config, the file name NLog looks for beside the executable, so the
            // copy logs with the listener's own settings.
            File.Copy(Path.Combine(source, "AuditLogListener.NLog.config"), Path.Combine(folder, "NLog.config"));
            // Replace needs the attribute text exactly as written; if the built config spells it
            // differently, the copy keeps the original value. For port 40001 and isTcp true the
            // settings become value="40001" and value="true".
            var config = File.ReadAllText(Path.Combine(source, "AuditLogListener.exe.config"))
                .Replace("\"port\" value=\"5514\"", "\"port\" value=\"" + port + "\"")
                .Replace("\"isTcp\" value=\"false\"", "\"isTcp\" value=\"" + isTcp.ToString().ToLower() + "\"");
            File.WriteAllText(Path.Combine(folder, "AuditLogListener.exe.config"), config);
            return folder;
        }

        /// <summary>
        /// Runs a command in the folder, collecting what it prints.
        /// </summary>
        private static Process Run(string folder, string command, string arguments, List<string> output)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(command, arguments)
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            // The handler runs on a thread-pool thread while the test reads the list, hence the
            // lock; a null Data marks the end of the stream and is not stored.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.Start();
            // Asynchronous reading can only begin after Start, and it keeps the child from
            // blocking on a full output pipe.
            process.BeginOutputReadLine();
            return process;
        }

        private static Process RunListener(List<string> output, string arguments, int port = 0, bool isTcp = false)
        {
            // The default port 0 is used only by runs that are expected to exit without listening.
            return Run(CopyListener(port, isTcp), "mono", "AuditLogListener.exe " + arguments, output);
        }

        private static bool Printed(List<string> output, string text)
        {
            // Lines are matched by their ending, so whatever the log layout puts before the level
            // name does not matter.
            return TestSupport.WaitUntil(() => { lock (output) return output.Any(l => l.EndsWith(text)); });
        }

        private static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit(5000);
        }

        private static void SendUdp(int port, params string[] messages)
        {
            using (var client = new UdpClient())
            {
                foreach (var message in messages)
                {
                    // ASCII gives one byte per character, and each message goes out as its own
                    // datagram.
                    var bytes = Encoding.ASCII.GetBytes(message);
                    client.Send(bytes, bytes.Length, "127.0.0.1", port);
                }
            }
        }

        [Fact]
        public void ConsoleModeUdpLogsParsedDatagrams()
        {
            var output = new List<string>();
            var port = TestSupport.FreePort();
            var process = RunListener(output, "/c", port, false);
            try
            {
                // The header row shows the listener is set up; waiting for it matters because
                // datagrams sent before the socket is bound are lost.
                Assert.True(Printed(output, "INFO Vendor|Product|Version|ArcherVersion|ArcherInstance|LogSourceIdentifier|EventTime|EventId|ArcherUserId|ArcherUserName|LogDate|MethodName|InputParameter|OutputValues|Success|"));
                // Beside one full message, sends text with no fields and a message cut off before
                // its quoted part; both are expected back unchanged.
                SendUdp(port, Message, "not an audit message", "vendor:RSA, product:Archer");
                Assert.True(Printed(output, "INFO " + Parsed));
                Assert.True(Printed(output, "INFO not an audit message"));
                Assert.True(Printed(output, "INFO vendor:RSA, product:Archer"));
            }
            finally
            {
                Stop(process);
            }
        }

        [Fact]
        public void ConsoleModeTcpEchoesAndLogs()
        {
            var output = new List<string>();
            var port = TestSupport.FreePort();
            var process = RunListener(output, "/c", port, true);
            try
            {
                Assert.True(Printed(output, "|Success|"));
                // Pushes the InputParameter value past 1500 characters, so the second message is
                // far longer than the first.
                var longInput = "user=bob;" + new string('x', 1500);
                foreach (var message in new[] { Message, Message.Replace("user=bob", longInput) })
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        var stream = client.GetStream();
                        stream.ReadTimeout = 5000;
                        // Each message goes in two writes, so that it reaches the listener in more than one read.
                        var bytes = Encoding.ASCII.GetBytes(message);
                        // Integer halving splits odd lengths unevenly: 301 bytes go as 150 and
                        // then 151.
                        stream.Write(bytes, 0, bytes.Length / 2);
                        Thread.Sleep(200);
                        stream.Write(bytes, bytes.Length / 2, bytes.Length - bytes.Length / 2);
                        var echo = new byte[bytes.Length];
                        var read = 0;
                        // A single Read may return fewer bytes than asked for, so reading repeats
                        // until the echo is as long as what was sent; ReadTimeout makes a stalled
                        // echo throw instead of hanging.
                        while (read < echo.Length)
                        {
                            read += stream.Read(echo, read, echo.Length - read);
                        }
                        Assert.Equal(message, Encoding.ASCII.GetString(echo));
                    }
                }
                Assert.True(Printed(output, "INFO " + Parsed));
                Assert.True(Printed(output, "INFO " + Parsed.Replace("user=bob", longInput)));
            }
            finally
            {
                Stop(process);
            }
        }

        [Fact]
        public void UsagePrintsAndUnknownSwitchEnds()
        {
            var output = new List<string>();
            var usage = RunListener(output, "/?");
            // The timed wait fails the test if the process hangs; the untimed WaitForExit after it
            // also waits for the redirected output to be read, so the list is complete before the
            // comparison.
            Assert.True(usage.WaitForExit(20000));
            usage.WaitForExit();
            Assert.Equal(new[] { "usage AuditLogListener [/c]", "/c - runs in console mode" }, output);

            output.Clear();
            var unknown = RunListener(output, "/unknown");
            Assert.True(unknown.WaitForExit(20000));
            unknown.WaitForExit();
            // An unknown switch ends the process without printing anything.
            Assert.Empty(output);
        }

        [Fact]
        public void ParseMessageKeepsWhatItCannotSplit()
        {
            var listener = new Listener();
            Assert.Equal("no vendor here", listener.ParseMessage("no vendor here"));
            Assert.Equal("vendor:RSA, product:Archer", listener.ParseMessage("vendor:RSA, product:Archer"));
            var withoutOutput = Message.Replace(" OutputValues:token Success:True", "");
            // Missing trailing keys still produce their columns: with OutputValues and Success
            // gone the result ends in two empty fields, with only Success gone in one.
            Assert.EndsWith("|Login|user=bob|||", listener.ParseMessage(withoutOutput));
            var withoutSuccess = Message.Replace(" Success:True", "");
            Assert.EndsWith("|Login|user=bob|token||", listener.ParseMessage(withoutSuccess));
        }

        [Fact]
        public void ListenerWithoutItsSettingsSaysWhyAndStillStops()
        {
            var log = TestSupport.CaptureLog(NLog.LogLevel.Error);
            var listener = new Listener();
            // The tests' own configuration holds none of the listener's settings.
            listener.Init();
            // Missing settings leave IsInitialized false and log the reason instead of throwing.
            Assert.False(listener.IsInitialized);
            Assert.Contains(log.Logs, l => l.StartsWith("ERROR The listener could not be set up from its settings"));
            // Stopping a listener that never started must not throw.
            listener.StopListening();
        }

        [Fact]
        public void ServiceUnderMonoServiceListensAndStopsOnSigterm()
        {
            var port = TestSupport.FreePort();
            var folder = CopyListener(port, false);
            var lockFile = Path.Combine(folder, "service.lock");
            var log = Path.Combine(folder, "logs", "AuditLogListener.log");
            Func<string, bool> logged = text => TestSupport.WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains(text));
            // mono-service is given the lock file path with -l and the directory to run in with
            // -d.
            var host = Run(folder, "mono-service", "-l:" + lockFile + " -d:" + folder + " AuditLogListener.exe", new List<string>());
            // The host command returns once it has started the service in the background, so its
            // exit is expected.
            Assert.True(host.WaitForExit(20000));
            // The lock file holds the service's process id once written; an empty file means it is
            // not there yet.
            Assert.True(TestSupport.WaitUntil(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() != ""));
            var pid = File.ReadAllText(lockFile).Trim();
            try
            {
                Assert.True(logged("INFO Service Mode requested"));
                Assert.True(logged("|Success|"));
                SendUdp(port, Message);
                Assert.True(logged("INFO " + Parsed));
            }
            finally
            {
                // kill with no signal option sends SIGTERM.
                Run(folder, "kill", pid, new List<string>()).WaitForExit(5000);
            }
            Assert.True(logged("FATAL A SocketException was caught"));
            // Each running process on Linux has a /proc entry, so its disappearance shows the
            // service has ended.
            Assert.True(TestSupport.WaitUntil(() => !Directory.Exists("/proc/" + pid)));
        }

        [Fact]
        public void InstallerInstallsTheServiceUnderItsOwnName()
        {
            var installer = new ProjectInstaller();
            var serviceInstaller = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new AuditLogListenerService().ServiceName, serviceInstaller.ServiceName);
            Assert.Single(installer.Installers.OfType<ServiceProcessInstaller>());
        }
    }
}
