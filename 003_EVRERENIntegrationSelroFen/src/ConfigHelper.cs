using EVREREN.Integration.Common.Logging;
using System;
using System.Configuration;
using System.IO;
using System.Web.Configuration;
using System.Linq;

namespace EVREREN.Integration.SelroFen
{
  /// <summary>
  /// Process-wide settings access. The opened configuration and its appSettings are cached in
  /// static fields and shared by every caller.
  /// </summary>
  public static class ConfigHelper
  {
    private static System.Configuration.Configuration _config = null;
    private static KeyValueConfigurationCollection _appSettings = null;

    public static System.Configuration.Configuration Config
    {
      get
      {
        // The configuration is opened once, on first read, and reused afterwards. Later edits to
        // the file are not seen unless Config is reassigned.
        if (_config == null)
        {
          // During a web request the site's web.config is opened; otherwise the running
          // executable's config file is used.
          if (System.Web.HttpContext.Current != null)
          {
            //WebApi context
            _config = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
          }
          else
          {
            _config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
          }
        }
        return _config;
      }
      // Assigning Config does not clear the cached AppSettings, which keeps pointing at the
      // collection that was read before.
      set => _config = value;
    }

    public static KeyValueConfigurationCollection AppSettings
    {
      get
      {
        if (_appSettings == null)
        {
          // Taken from whatever Config holds at the moment of first access.
          _appSettings = Config.AppSettings.Settings;
        }
        return _appSettings;
      }
      set => _appSettings = value;
    }

    /// <summary>
    /// Replaces both cached objects, so later lookups read the mapped file instead of the default
    /// config.
    /// </summary>
    public static void LoadExternalConfigFile(string fileNameAndPath)
    {
      var filemap = new ExeConfigurationFileMap { ExeConfigFilename = fileNameAndPath };

      // Get the configuration object
      Config = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);
      // Set the AppSettings to point to the app.config file
      AppSettings = Config.AppSettings.Settings;
    }

    /// <summary>
    /// Always yields zero-padded yyyy-MM-dd whatever the culture. For example, 2 March 2021 gives
    /// "2021-03-02"; the time of day is dropped.
    /// </summary>
    public static string FormatDateFilterValue(DateTime filterDate)
    {
      return string.Format("{0:0000}-{1:00}-{2:00}", filterDate.Year, filterDate.Month, filterDate.Day);
    }

    /// <summary>
    /// This function handles identifying the correct starting point for filtering.
    /// The decision to filter only by modified date was that Id based filtering
    /// was always catching modified records since history had an id higher than the modified records
    /// and the initial pull would require so many assets to be updated that the services would do nothing
    /// but update asset records for 8 hours.
    /// </summary>
    /// <param name="defaultStartDate"></param>
    /// <param name="successFilePath"></param>
    /// <returns></returns>
    public static DateTime CalculateFilterStartDate(DateTime defaultStartDate, string successFilePath)
    {
      //set the default date to the passed in defaultStartDate to start
      DateTime startDate = defaultStartDate;
      // Stays null if the path cannot be turned into a DirectoryInfo. The default date is then
      // returned.
      DirectoryInfo successDirectory = null;

      try
      {
        // A null, empty or malformed path throws here; the error is logged, not rethrown.
        successDirectory = new DirectoryInfo(successFilePath);
      }
      // We'll catch any error for any reason. If we have a problem we likely can't save the file.
      catch (Exception e)
      {
        EVRERENLogger.Warn(string.Format("\r\nDeviceController - Error accessing the success directory {0}: {1}\r\n\tDetail:{2}", successFilePath, e.Message, e.StackTrace));
      }

      if (successDirectory != null)
      {
        // If our directory does not exist, we can try to create it.
        if (successDirectory.Exists == false)
        {
          try
          {
            // A directory that has just been created holds no files, so the default date is kept.
            successDirectory.Create();
          }
          // We'll catch any error for any reason. If we have a problem we likely can't save the file.
          catch (Exception e)
          {
            EVRERENLogger.Warn(string.Format("\r\nDeviceController - Error creating directory {0}: {1}\r\n\tDetail:{2}", successDirectory.FullName, e.Message, e.StackTrace));
          }
        }
        else
        {
          //get only xml files from the success directory
          FileInfo[] xmlFileInfos = successDirectory.GetFiles("*.xml");
          // Only the newest write time among *.xml files counts. With no such file the default
          // stays.
          if (xmlFileInfos.Length > 0)
          {
            //we had a file so lets find the latest one and set the calculated start date to its last modification timestamp
            startDate = xmlFileInfos.OrderByDescending(f => f.LastWriteTime).First().LastWriteTime;
          }
        }
      }

      return startDate;
    }

    /// <summary>
    /// An absent key and a key with an empty value both fall back to defaultValue.
    /// </summary>
    public static string SafeLoadConfigStringValue(string key, bool isFailureFatal, string defaultValue)
    {
      string resultString = SafeLoadConfigStringValue(key, isFailureFatal);
      if (string.IsNullOrEmpty(resultString))
      {
        resultString = defaultValue;
      }
      return resultString;
    }

    public static string SafeLoadConfigStringValue(string key, bool isFailureFatal)
    {
      string resultString;
      // When the failure is not fatal, a missing key yields string.Empty rather than null.
      if (TryLoadConfigValue(key, out resultString) == false)
      {
        string error = "The appSettings key \"" + key + "\" was not found in the configuration file.";
        ReportConfigFailure(error, isFailureFatal);
      }

      return resultString;
    }

    public static bool SafeLoadConfigBoolValue(string key, bool isFailureFatal)
    {
      string resultString;
      if (TryLoadConfigValue(key, out resultString) == false)
      {
        string error = "The appSettings key \"" + key + "\" was not found in the configuration file.";
        ReportConfigFailure(error, isFailureFatal);
        resultString = "false";
      }

      // bool.TryParse accepts only "true" or "false", case-insensitively. Any other text is false,
      // or throws when the failure is fatal.
      bool result;
      if (bool.TryParse(resultString, out result) == false)
      {
        string error = "A bool was expected for appSettings key \"" + key + "\" but " + resultString + " was received. Please confirm that the value in the config file is true or false.";
        ReportConfigFailure(error, isFailureFatal);
      }
      return result;
    }

    public static DateTime SafeLoadConfigDateTimeValue(string key, bool isFailureFatal, DateTime defaultValue)
    {
      DateTime resultDate = SafeLoadConfigDateTimeValue(key, isFailureFatal);
      // DateTime.MinValue means "not set", so a configured value equal to MinValue is also
      // replaced by the default.
      if (resultDate == DateTime.MinValue)
      {
        resultDate = defaultValue;
      }
      return resultDate;
    }

    public static DateTime SafeLoadConfigDateTimeValue(string key, bool isFailureFatal)
    {
      DateTime resultDate = DateTime.MinValue;
      string resultString = SafeLoadConfigStringValue(key, isFailureFatal);
      if (resultString != string.Empty)
      {
        // On a failed parse TryParse leaves resultDate at MinValue, so the overload with a default
        // substitutes its default.
        if (DateTime.TryParse(resultString, out resultDate) == false)
        {
          string error = "A date was expected for appSetting key \"" + key + "\" but " + resultString + " was received. Please confirm that the value in the config file is a valid date value.";
          ReportConfigFailure(error, isFailureFatal);
        }
      }
      return resultDate;
    }

    public static int SafeLoadConfigIntValue(string key, bool isFailureFatal, int defaultValue)
    {
      int theInt = SafeLoadConfigIntValue(key, isFailureFatal);
      // -1 means "not set", so a configured -1 is also replaced by the default, and so is a
      // non-numeric value.
      if (theInt == -1)
      {
        theInt = defaultValue;
      }
      return theInt;
    }

    public static int SafeLoadConfigIntValue(string key, bool isFailureFatal)
    {
      int theInt = -1;
      string resultString = SafeLoadConfigStringValue(key, isFailureFatal);
      if (!string.IsNullOrEmpty(resultString))
      {
        if (int.TryParse(resultString, out theInt) == false)
        {
          string error = "An int was expected for appSettings key \"" + key + "\" but " + resultString + " was received. Please confirm that the value in the config file is a valid integer value.";
          ReportConfigFailure(error, isFailureFatal);
          theInt = -1;
        }
      }

      return theInt;
    }

    /// <summary>
    /// A fatal failure is logged as an error and thrown; any other is logged as a warning.
    /// </summary>
    private static void ReportConfigFailure(string error, bool isFailureFatal)
    {
      if (isFailureFatal)
      {
        EVRERENLogger.Error(error);
        throw new ConfigurationErrorsException(error);
      }
      EVRERENLogger.Warn(error);
    }

    private static bool TryLoadConfigValue(string key, out string result)
    {
      bool success = false;
      result = string.Empty;
      // A key that is present with an empty value still counts as found.
      if (AppSettings[key] != null)
      {
        result = AppSettings[key].Value;
        success = true;
      }
      return success;
    }
  }
}
