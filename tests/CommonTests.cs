/*
 * Checks the shared library's helpers one area per test: logging levels, the encryption round
 * trip, configuration defaults and saving, collection, XML and exception extensions, network and
 * date utilities, and a sample plugin's self-description and dispatch. The logging tests capture
 * entries through TestSupport.CaptureLog at a minimum level and compare the captured lines, each
 * the level name, a space and the message.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using CommonExample;
using EVREREN.Integration.Common.Configuration;
using EVREREN.Integration.Common.Encryption;
using EVREREN.Integration.Common.Extensions;
using EVREREN.Integration.Common.Logging;
using EVREREN.Integration.Common.Utility;
using NLog;
using Xunit;

namespace BackEnd.Tests
{
    public class CommonTests
    {
        [Fact]
        public void LoggerWritesAtTheAskedLevelAndNotBelowTheMinimum()
        {
            // With Info as the minimum, the Trace and Debug calls leave no entry, and the rest
            // appear in the order they were made.
            var log = TestSupport.CaptureLog(LogLevel.Info);
            EVRERENLogger.Trace("t");
            EVRERENLogger.Debug("d");
            EVRERENLogger.Info("i");
            EVRERENLogger.Warn("w");
            EVRERENLogger.Error("e");
            EVRERENLogger.Fatal("f");
            Assert.Equal(new[] { "INFO i", "WARN w", "ERROR e", "FATAL f" }, log.Logs);
        }

        [Fact]
        public void EncryptThenDecryptGivesTheTextBack()
        {
            // The non-ASCII letter checks that the text survives conversion to bytes and back.
            var encrypted = EncryptionManager.Encrypt("pässword 123");
            Assert.NotEqual("pässword 123", encrypted);
            Assert.Equal("pässword 123", EncryptionManager.Decrypt(encrypted));
        }

        [Fact]
        public void ConfigManagerResetsMissingKeysAndSaves()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings /></configuration>");
            var map = new ExeConfigurationFileMap { ExeConfigFilename = file };
            // Swaps the private static configuration, through reflection, for one opened from the
            // temporary file, so reads and saves go there and not to the test host's config; this
            // depends on the field name m_config.
            typeof(ConfigManager).GetField("m_config", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None));

            // A missing LoggingLevel comes back as INFO and is written into the file, while
            // another missing key reads as an empty string.
            Assert.Equal("INFO", ConfigManager.GetConfigValue("LoggingLevel"));
            Assert.Contains("key=\"LoggingLevel\" value=\"INFO\"", File.ReadAllText(file));
            Assert.Equal("", ConfigManager.GetConfigValue("SomethingElse"));

            Assert.True(ConfigManager.SetConfigValue("LoggingLevel", "DEBUG"));
            Assert.Equal("DEBUG", ConfigManager.GetConfigValue("LoggingLevel"));
            Assert.Contains("value=\"DEBUG\"", File.ReadAllText(file));

            // Plugin values come back typed: a string, a boxed boolean false, and null for a key
            // that is absent.
            Assert.Equal("dev_local", ConfigManager.GetPluginConfigValue("archerInstance"));
            Assert.Equal(false, ConfigManager.GetPluginConfigValue("useSslValidation"));
            Assert.Null(ConfigManager.GetPluginConfigValue("noSuchKey"));
        }

        [Fact]
        public void ExtensionsHelpers()
        {
            // IsNullOrEmpty accepts a null reference as well as lists, other sequences, arrays and
            // XmlNodeList results.
            Assert.True(((IList<int>)null).IsNullOrEmpty());
            Assert.True(new List<int>().IsNullOrEmpty());
            Assert.False(Enumerable.Range(1, 2).IsNullOrEmpty());
            Assert.True(new FileInfo[0].IsNullOrEmpty());
            Assert.True(new XmlDocument().SelectNodes("//x").IsNullOrEmpty());

            var xml = XElement.Parse("<Records><Record><Field id=\"1\" guid=\"abc-DEF\" empty=\"\">v</Field></Record></Records>");
            var field = xml.Descendants("Field").Single();
            Assert.True(field.IsAttributeNullOrEmpty("empty"));
            Assert.True(field.IsAttributeNullOrEmpty("missing"));
            Assert.False(field.IsAttributeNullOrEmpty("id"));
            // The GUID is matched ignoring case, and the same element instance is returned.
            Assert.Same(field, xml.FindFieldByGuid("ABC-def"));
            Assert.Null(xml.FindFieldByGuid("other"));

            var ex = new InvalidOperationException("outer", new ArgumentException("inner"));
            var unwound = ex.Unwind();
            // Each exception is written as its message followed by space, colon, space, with the
            // inner one on a new line after CRLF and a tab.
            Assert.StartsWith("outer : ", unwound);
            Assert.Contains("\r\n\tinner : ", unwound);

            var log = TestSupport.CaptureLog(LogLevel.Error);
            // Logs the given text first, then one entry per exception in the chain, outermost
            // first, each its full type name, CRLF and message.
            ex.UnwindAndLog("it failed");
            Assert.Equal("ERROR it failed", log.Logs[0]);
            Assert.StartsWith("ERROR System.InvalidOperationException\r\nouter", log.Logs[1]);
            Assert.StartsWith("ERROR System.ArgumentException\r\ninner", log.Logs[2]);
        }

        [Fact]
        public void UtilityHelpers()
        {
            // The private ranges 10/8, 172.16/12 and 192.168/16, loopback and an empty string
            // count as internal; 172.32 lies just past 172.16/12 and counts as external.
            Assert.False(Utility.IsIpExternal("10.1.2.3"));
            Assert.False(Utility.IsIpExternal("127.0.0.1"));
            Assert.False(Utility.IsIpExternal(""));
            Assert.True(Utility.IsIpExternal("8.8.4.4"));
            Assert.False(Utility.IsIpExternal("172.16.0.9"));
            Assert.False(Utility.IsIpExternal("192.168.1.1"));
            Assert.False(Utility.IsIpExternal("127.0.0.2"));
            Assert.True(Utility.IsIpExternal("172.32.0.9"));
            Assert.True(Utility.IsIpExternal("192.0.2.1"));
            // The timestamp is read as seconds since the Unix epoch, in UTC.
            Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc), Utility.DateFromTimestamp(1000000000));
            Assert.Equal("dXNlcjpwYXNz", Utility.Base64EncodeString("user:pass"));
            var today = DateTime.Today;
            // Quarters begin in months 1, 4, 7 and 10: for April (4 - 1) % 3 is 0, for May (5 - 1)
            // % 3 is 1, so true is expected only on day 1 of those months.
            Assert.Equal(today.Day == 1 && (today.Month - 1) % 3 == 0, Utility.IsFirstDayOfQuarter());
        }

        [Fact]
        public void PluginDescribesAndRunsItsFunctionsAndActions()
        {
            var log = TestSupport.CaptureLog(LogLevel.Info);
            var plugin = new GreetingPlugin();

            var description = plugin.Describe();
            Assert.Equal("GreetingPlugin", description.SelectSingleNode("/Plugin/@name").Value);
            Assert.Equal("Greets callers", description.SelectSingleNode("/Plugin/Description").InnerText);
            Assert.NotNull(description.SelectSingleNode("/Plugin/CustomFunctions/CustomFunction[@name='Greet']/ReturnValue"));
            Assert.NotNull(description.SelectSingleNode("/Plugin/CustomActions/CustomAction[@name='Log']/Parameters/Parameter"));

            Assert.Equal("Hello, world!", plugin.ExecuteFunction("Greet", new List<object> { "world" }));
            // Unknown function names give null and unknown action names log nothing, so the single
            // entry comes from the Log action, its arguments joined with a comma and a space.
            Assert.Null(plugin.ExecuteFunction("NoSuchFunction", new List<object>()));
            plugin.ExecuteAction("Log", new List<object> { "one", 2 });
            plugin.ExecuteAction("NoSuchAction", new List<object>());
            Assert.Equal(new[] { "INFO Action Log: one, 2" }, log.Logs);
        }
    }
}
