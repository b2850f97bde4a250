using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using AuditLogListener;
using NLog;
using Xunit;
using Listener = AuditLogListener.Listeners.AuditLogListener;

namespace BackEnd.Tests
{
    public class AuditLogListenerTests
    {
        private const string Message = "vendor:RSA, product:Archer, version:1.0, ArcherVersion:6.9,ArcherInstance:Inst1,LogSourceIdentifier:Src1,eventtime:2026-12-14T10:00,eventid:42, ArcherLog:\" UserId:5 UserName:bob LogDate:2026-12-14 MethodName:Login InputParameter:user=bob OutputValues:token Success:True\"";
        private const string Parsed = "RSA|Archer|1.0|6.9|Inst1|Src1|2026-12-14T10:00|42|5|bob|2026-12-14|Login|user=bob|token|True|";

        /// <summary>
        /// Runs AuditLogListener.exe under mono from a copy of its output folder, with the given
        /// port and isTcp in its App.config, collecting what it prints.
        /// </summary>
        private static Process RunListener(List<string> output, string arguments, int port = 0, bool isTcp = false)
        {
            var source = AppDomain.CurrentDomain.BaseDirectory;
            var folder = Path.Combine(Path.GetTempPath(), "AuditLogListener-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var name in new[] { "AuditLogListener.exe", "EVREREN.Integration.Common.dll", "NLog.dll", "NLog.config" })
            {
                File.Copy(Path.Combine(source, name), Path.Combine(folder, name));
            }
            var config = File.ReadAllText(Path.Combine(source, "AuditLogListener.exe.config"))
                .Replace("\"port\" value=\"5514\"", "\"port\" value=\"" + port + "\"")
                .Replace("\"isTcp\" value=\"false\"", "\"isTcp\" value=\"" + isTcp.ToString().ToLower() + "\"");
            File.WriteAllText(Path.Combine(folder, "AuditLogListener.exe.config"), config);

            var process = new Process
            {
                StartInfo = new ProcessStartInfo("mono", "AuditLogListener.exe " + arguments)
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }

        private static bool Printed(List<string> output, string text)
        {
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
                Assert.True(Printed(output, "INFO Vendor|Product|Version|ArcherVersion|ArcherInstance|LogSourceIdentifier|EventTime|EventId|ArcherUserId|ArcherUserName|LogDate|MethodName|InputParameter|OutputValues|Success|"));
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
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = 5000;
                    var bytes = Encoding.ASCII.GetBytes(Message);
                    stream.Write(bytes, 0, bytes.Length);
                    var echo = new byte[bytes.Length];
                    var read = 0;
                    while (read < echo.Length)
                    {
                        read += stream.Read(echo, read, echo.Length - read);
                    }
                    Assert.Equal(Message, Encoding.ASCII.GetString(echo));
                }
                Assert.True(Printed(output, "INFO " + Parsed));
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
            Assert.True(usage.WaitForExit(20000));
            usage.WaitForExit();
            Assert.Equal(new[] { "usage AuditLogListener [/c]", "/c - runs in console mode" }, output);

            output.Clear();
            var unknown = RunListener(output, "/unknown");
            Assert.True(unknown.WaitForExit(20000));
            unknown.WaitForExit();
            Assert.Empty(output);
        }

        [Fact]
        public void ParseMessageKeepsWhatItCannotSplit()
        {
            var listener = new Listener();
            Assert.Equal("no vendor here", listener.ParseMessage("no vendor here"));
            Assert.Equal("vendor:RSA, product:Archer", listener.ParseMessage("vendor:RSA, product:Archer"));
            var withoutOutput = Message.Replace(" OutputValues:token Success:True", "");
            Assert.EndsWith("|Login|user=bob|||", listener.ParseMessage(withoutOutput));
            var withoutSuccess = Message.Replace(" Success:True", "");
            Assert.EndsWith("|Login|user=bob|token||", listener.ParseMessage(withoutSuccess));
        }

        [Fact]
        public void ServiceStartsListeningAndStops()
        {
            // Port 45514 comes from the tests' own App.config, which the service reads.
            var log = TestSupport.CaptureLog(LogLevel.Info);
            var service = new AuditLogListenerService();
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(AuditLogListenerService).GetMethod("OnStart", flags).Invoke(service, new object[] { new string[0] });
            try
            {
                Assert.True(TestSupport.WaitForLog(log, "|Success|"));
                SendUdp(45514, Message);
                Assert.True(TestSupport.WaitForLog(log, "INFO " + Parsed));
            }
            finally
            {
                typeof(AuditLogListenerService).GetMethod("OnStop", flags).Invoke(service, null);
            }
            var thread = (Thread)typeof(AuditLogListenerService).GetField("m_listenerThread", flags).GetValue(service);
            Assert.True(thread.Join(5000));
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
