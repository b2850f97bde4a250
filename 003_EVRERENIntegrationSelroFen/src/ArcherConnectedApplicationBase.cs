/*
 * Loads Archer connection settings from configuration, sets the process-wide TLS protocol, then
 * builds an ArcherAPI client in Taacl and authenticates it, all inside the constructor. Derived
 * classes therefore start with the settings loaded and authentication already run. The properties
 * stay publicly settable after construction.
 */
using EVREREN.Integration.Common.Logging;
using System;
using System.Net;
using System.Net.Http;

namespace EVREREN.Integration.SelroFen
{
    public abstract class ArcherConnectedApplicationBase
    {
        #region Constants
        public const int HTTP_TIMEOUT_MILLISECONDS_DEFAULT = 30000;
        #endregion

        #region Properties
        public string ArcherBaseUrl { get; set; }
        public string CacheFile { get; set; }
        public string CacheFileEncryptionPassphrase { get; set; }
        public bool UseSslValidation { get; set; }
        public string ArcherInstance { get; set; }
        public string ArcherUser { get; set; }
        public string ArcherPassword { get; set; }
        public SecurityProtocolType SecurityProtocolType { get; set; }
        public int HttpTimeoutMilliseconds { get; set; }
        public ArcherAPI Taacl { get; set; }
        #endregion

        public ArcherConnectedApplicationBase()
        {
            // Set the TLS version.
            // Note that we will no longer use this specific method, but will set it explicitly within the configuration file.

            SecurityProtocolType securityProtocolType;
            // The setting is parsed as a SecurityProtocolType name, for example "Tls11" becomes
            // Tls11, and an unparseable value falls back to Tls12.
            if (Enum.TryParse<SecurityProtocolType>(ConfigHelper.SafeLoadConfigStringValue("securityProtocolVersion", false, "Tls12"), out securityProtocolType))
            {
                SecurityProtocolType = securityProtocolType;
            }
            else
            {
                SecurityProtocolType = SecurityProtocolType.Tls12;
            }

            // This static setting applies to the whole process, not just this instance, and is set
            // before the Archer client is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType;

            ArcherBaseUrl = ConfigHelper.SafeLoadConfigStringValue("archerBaseUrl", true);
            CacheFile = ConfigHelper.SafeLoadConfigStringValue("cacheFilePath", true);
            CacheFileEncryptionPassphrase = ConfigHelper.SafeLoadConfigStringValue("cacheFileEncryptionPassphrase", false);
            UseSslValidation = ConfigHelper.SafeLoadConfigBoolValue("useSslValidation", true);
            ArcherInstance = ConfigHelper.SafeLoadConfigStringValue("archerInstance", true);
            ArcherUser = ConfigHelper.SafeLoadConfigStringValue("archerUser", true);
            ArcherPassword = ConfigHelper.SafeLoadConfigStringValue("archerPassword", true);
            // When the setting is absent, the timeout is HTTP_TIMEOUT_MILLISECONDS_DEFAULT, which
            // is 30000 ms or 30 seconds.
            HttpTimeoutMilliseconds = ConfigHelper.SafeLoadConfigIntValue("httpTimeoutMilliseconds", false, HTTP_TIMEOUT_MILLISECONDS_DEFAULT);

            // Connect to Archer and authenticate
            EVRERENLogger.Debug("Creating ArcherAPI Instance");
            // All of these arguments come from the properties loaded above, so this call must stay
            // after the configuration reads.
            Taacl = new ArcherAPI(ArcherBaseUrl, ArcherInstance, CacheFile, CacheFileEncryptionPassphrase, UseSslValidation, HttpTimeoutMilliseconds);
            EVRERENLogger.Debug("Authenticating to Archer");
            // This runs before any derived constructor body, so each construction authenticates to
            // Archer.
            Taacl.Authenticate(ArcherUser, ArcherPassword, false);
        }
    }
}
