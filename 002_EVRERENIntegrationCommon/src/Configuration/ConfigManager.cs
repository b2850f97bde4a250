/*
 * Reads and writes the appSettings entries of the running program's own configuration file. The
 * file is opened on first use through Config and cached in m_config, so every method works on the
 * same in-memory Configuration object. A failed read in GetConfigValue falls back to
 * ResetConfigValue, which writes a default for the name and saves before the value is read again.
 * GetPluginConfigValue does not touch the file; it looks up a fixed in-memory dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Reflection;


namespace EVREREN.Integration.Common.Configuration
{
    public static class ConfigManager
    {
        private static System.Configuration.Configuration m_config;

        public static System.Configuration.Configuration Config
        {
            get
            {
                // The ??= pattern opens the file only while m_config is null. Later calls reuse
                // the cached object, so changes one method makes are seen by the others.
                return m_config ??
                       (m_config =
                        ConfigurationManager.OpenExeConfiguration(Assembly.GetEntryAssembly().Location));

            }
        }

        public static string GetConfigValue(string SettingName)
        {
            try
            {
                return Config.AppSettings.Settings[SettingName].Value;
            }
            catch (Exception)
            {
                // A missing key makes the indexer return null, so reading .Value throws and
                // control lands here. The reset creates the key with a default value, and the
                // retry then returns it. For example, an unknown "Foo" is saved as "" and "" is
                // returned.
                ResetConfigValue(SettingName);
                return Config.AppSettings.Settings[SettingName].Value.ToString();
            }
        }

        public static bool SetConfigValue(string SettingName, string SettingValue)
        {
            if (Config.AppSettings.Settings.AllKeys.Contains(SettingName))
            {
                Config.AppSettings.Settings[SettingName].Value = SettingValue;
            }
            else
            {
                Config.AppSettings.Settings.Add(SettingName, SettingValue);
            }

            Config.Save();

            // Saving writes the file, but ConfigurationManager keeps the sections it has already
            // read. Refreshing appSettings makes the next read through
            // ConfigurationManager.AppSettings load the new value.
            ConfigurationManager.RefreshSection("appSettings");

            // The result is true on every path; a failed save shows up as an exception, not as
            // false.
            return true;
        }

        public static void ResetConfigValue(string SettingName)
        {
            var SettingValue = "";
            // Only two names have real defaults: "LoggingLevel" resets to "INFO" and "LoggingPath"
            // to the path below. Every other name resets to an empty string.
            switch (SettingName)
            {
                case "LoggingPath":
                    SettingValue = @"C:\ArcherFiles\Logging";
                    break;
                case "LoggingLevel":
                    SettingValue = "INFO";
                    break;
                default:
                    SettingValue = "";
                    break;
            }

            // The key is checked before Add so an existing key is updated rather than added a
            // second time.
            if (Config.AppSettings.Settings.AllKeys.Contains(SettingName))
            {
                Config.AppSettings.Settings[SettingName].Value = SettingValue;
            }
            else
            {
                Config.AppSettings.Settings.Add(SettingName, SettingValue);
            }

            Config.Save();
        }

        /// <summary>
        /// Retrieves a specific configuration value from the configuration.
        /// </summary>
        public static object GetPluginConfigValue(string key)
        {
            object configValue = null;
            var pluginConfiguration = new Dictionary<string, object>
            {
                {"logFileNameAndPath", "c:\\temp\\ArcherPlugin.log"},


                { "archerBaseUrl", "http://localhost/selrofen" },
                { "archerUser", "apiuser" },
                { "archerPwd", "<ARCHER_PASSWORD_PLACEHOLDER>" },
                { "archerInstance", "dev_local" },
                { "cacheFilePath", "c:\\temp\\ArcherCache.txt" },
                { "cacheFileEncryptionPassphrase", "<CACHE_PASSPHRASE_PLACEHOLDER>" },
                { "useSslValidation", false }
            };

            //Find the value in our dictionary.
            if (pluginConfiguration.ContainsKey(key))
            {
                configValue = pluginConfiguration[key];
            }

            // Unknown keys return null. Values keep their own types, so "useSslValidation" comes
            // back as a boxed bool, not a string.
            return configValue;
        }
    }
}
