/*
 * Provides helpers that capture NLog output in memory, poll a condition, and pick a free loopback
 * port. The assembly attribute makes tests run one at a time because they share process-wide
 * state, such as NLog configuration, ServicePointManager's callback and ConfigHelper settings.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// Routes NLog to memory for the tests.
    /// </summary>
    public static class TestSupport
    {
        public static MemoryTarget CaptureLog(LogLevel minLevel)
        {
            // Each line is recorded as the upper-case level, a space and the message.
            var target = new MemoryTarget { Layout = "${level:uppercase=true} ${message}" };
            var config = new LoggingConfiguration();
            config.AddRule(minLevel, LogLevel.Fatal, target);
            // Replaces the whole NLog configuration, not just adds a target.
            LogManager.Configuration = config;
            return target;
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // Polls every 20 ms and returns false once the timeout has passed while the condition
            // is still false.
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a port; stopping the listener frees it for the caller.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
