/*
 * Resolves where the application keeps its configuration, data and log folders, and serves typed
 * application settings and system-monitor thresholds from either web.config or a per-user desktop
 * config file, chosen by UseWebConfigFile. Reset locates and opens the config file, fills the
 * folder paths, and in desktop mode clears the cached setting values. Those values are then read
 * lazily through GetValue and kept until the next Reset. Setters only change the in-memory
 * configuration, and Save writes it back. FTDateTime supplies the current time and conversions
 * according to a selectable UTC or local mode.
 */
using System;
using System.Configuration.Provider;
using System.Configuration;
using System.Data;
using System.Xml;
using System.Reflection;
using System.Diagnostics;
using JaldaRel.Utils.SystemMonitor;
using System.IO;
using System.Windows.Forms;
using System.Web;
using System.Web.Configuration;

namespace JaldaRel.Configuration
{
  public static class FTSettings
  {
    /// <summary>
    /// Each folder property calls Reset lazily while its backing field is null. In desktop mode
    /// that also reopens the config file and clears every cached setting value, so a first read can
    /// discard values assigned earlier through the other setters.
    /// </summary>
    public static string AppConfigurationFolder
    {
      get { if (appConfigurationFolder == null)
            {
              Reset();          
            }
            return appConfigurationFolder;
      }
      set { appConfigurationFolder = value; }
    }
    public static string AppConfigurationFilePath
    {
      get { if (appConfigurationFilePath == null)
            {
              Reset();          
            }
            return appConfigurationFilePath;
      }
      set { appConfigurationFilePath = value; }
    }
    public static string AppDataFolder
    {
      get { if (appDataFolder == null)
             {
               Reset();          
             }
             return appDataFolder;
      }
      set { appDataFolder = value; }
    }
    public static string AppLogFolder
    {
      get { if (appLogFolder == null)
            {
              Reset();          
            }
            return appLogFolder;
      }
      set { appLogFolder = value; }
    }
    /// <summary>
    /// In desktop mode this is "Software\" plus the company name and product name from Application.
    /// </summary>
    public static string AppRegistryPath
    {
      get { if (appRegistryPath == null)
            {
              Reset();          
            }
            return appRegistryPath;
      }
      set { appRegistryPath = value; }
    }

    static Version osVersion = null;
    static bool isVistaOS = false;
    public static Version OsVersion
    {
      get { if (osVersion == null)
            {
              SetOSVersion();
            }
            return osVersion;
      }
    }
    /// <summary>
    /// True when the OS version compares greater than 6.0. For example, 6.1.7601 gives true and
    /// 5.1.2600 gives false.
    /// </summary>
    public static bool IsVistaOS
    {
      get
      {
        if (osVersion == null)
        {
          SetOSVersion();
        }
        return isVistaOS;
      }
    }

    static void SetOSVersion()
    {
      OperatingSystem op = Environment.OSVersion;
      osVersion = op.Version;
      // Version.CompareTo treats the missing build of 6.0 as lower than any real build, so a
      // version such as 6.0.6000 already counts as greater.
      if (osVersion.CompareTo(new Version(6, 0)) > 0)
      {
        isVistaOS = true;
      }
    }

    /// <summary>
    /// Selects the web.config branch in Reset and GetValue. It must be set before the first
    /// property read that triggers Reset.
    /// </summary>
    public static bool UseWebConfigFile = false;
    /// <summary>
    /// Opened by the desktop branch of Reset. GetValue, the Offline setter, DefaultSwitch and Save
    /// all read it.
    /// </summary>
    static System.Configuration.Configuration configuration;
    static string appDataPath;
    static string appConfigurationPath;
    static string appLogPath;
    static string appDataPath_DefaultValue = "Data";
    static string appConfigurationPath_DefaultValue = "Configuration";
    static string appLogPath_DefaultValue = "Logs";

    /// <summary>
    /// Reads the OS version once per process so that OsVersion and IsVistaOS are ready before any
    /// other member is used.
    /// </summary>
    static FTSettings()
    {
      SetOSVersion();
    }

    static int? batchSize = null;
    public static int BatchSize
    {
      get
      {
        // A missing key reaches Convert.ToInt32(null) and gives 0, so the fallback of 10 applies.
        // The value stays cached until Reset or the setter changes it.
        if (!batchSize.HasValue)
        {
          batchSize = GetIntValue("BatchSize");
          if ((batchSize == null) || (batchSize <= 0))
            batchSize = 10;
        }
        return batchSize.Value;
      }
      set { batchSize = value; }
    }

    static bool? offline = null;
    public static bool Offline
    {
      get
      {
        if (!offline.HasValue)
        {
          // A missing key gives Convert.ToBoolean(null), which is false.
          offline = GetBooleanValue("Offline");
        }
        return offline.Value;
      }
      set
      {
        // Updates both the cache and the in-memory appSettings entry, adding the entry when it is
        // absent. XmlConvert writes "true" or "false", and the file changes only when Save runs.
        offline = value;
        if (configuration.AppSettings.Settings["Offline"] == null)
          configuration.AppSettings.Settings.Add("Offline", "");
        configuration.AppSettings.Settings["Offline"].Value = XmlConvert.ToString(value);
      }
    }

    private static TraceLevel? traceLevel = null;

    /// <summary>
    /// Obsolete! Use FTSettings.SetTraceLevel() method.
    /// </summary>
    public static TraceLevel TraceLevel
    {
      get
      {
        if (!traceLevel.HasValue)
        {
          // read default switch level needed for Loging, from the configuration the setter writes
          if (configuration == null && !UseWebConfigFile)
            Reset();
          ConfigurationElement ele = DefaultSwitch();
          // The stored text is parsed ignoring case, so "error" and "Error" both give
          // TraceLevel.Error.
          traceLevel = ele != null ? (TraceLevel)Enum.Parse(typeof(TraceLevel), (string)ele.ElementInformation.Properties["value"].Value, true) : new TraceSwitch("DefaultSwitch", "").Level;
        }
        return traceLevel.Value;
      }
      set
      {
        traceLevel = value;
        // use selected level for Logging
        ConfigurationElement ele = DefaultSwitch();
        if (ele != null)
        {
          // Writes the level name, such as "Warning", into the in-memory switch element so that a
          // later Save persists it.
          ele.ElementInformation.Properties["value"].Value = value.ToString();
        }
      }
    }

    // The DefaultSwitch entry of the configuration's system.diagnostics switches, or null.
    static ConfigurationElement DefaultSwitch()
    {
      try
      {
        ConfigurationSection sec = configuration.GetSection(@"system.diagnostics");
        if (sec != null)
        {
          PropertyInformationCollection col = sec.ElementInformation.Properties;
          if (col != null)
          {
            PropertyInformation info = col["switches"];
            ConfigurationElementCollection eleCol = info.Value as ConfigurationElementCollection;
            foreach (ConfigurationElement ele in eleCol)
            {
              // get switch name
              string name = (string)ele.ElementInformation.Properties["name"].Value;
              if (name.ToLower() == "DefaultSwitch".ToLower())
              {
                return ele;
              }
            }
          }
        }
      }
      catch
      {
      }
      return null;
    }
    /// <summary>
    /// Sets log trace level.
    /// </summary>
    /// <param name="traceLevel">Trace level that will be used. Recommended value is TraceLevel.Error.</param>
    public static void SetTraceLevel(TraceLevel traceLevel)
    {
      FTSettings.traceLevel = traceLevel;
    }

    public static void Reset()
    {
      if (UseWebConfigFile)
      {
        // The web branch reads plain appSettings keys and keeps relative default folder names. It
        // does not clear cached values or set AppRegistryPath.
        string configFolder = WebConfigurationManager.AppSettings["AppConfigurationFolder"];
        if (!string.IsNullOrEmpty(configFolder))
        {
          AppConfigurationFolder = configFolder;
        }
        else
        {
          AppConfigurationFolder = appConfigurationPath_DefaultValue;
        }

        string logFilePath = WebConfigurationManager.AppSettings["AppLogFile"];
        if (!string.IsNullOrEmpty(logFilePath))
        {
          // Only the directory part of AppLogFile is kept. For example, "Logs\app.log" gives
          // "Logs".
          AppLogFolder = Path.GetDirectoryName(logFilePath);
        }
        // Checks the backing field because AppLogFolder may still be null when AppLogFile is
        // absent.
        if (string.IsNullOrEmpty(appLogFolder))
        {
          AppLogFolder = appLogPath_DefaultValue;
        }

        string dataFolder = WebConfigurationManager.AppSettings["AppDataFolder"];
        AppDataFolder = !string.IsNullOrEmpty(dataFolder) ? dataFolder : appDataPath_DefaultValue;
        AppConfigurationFilePath = Path.Combine(HttpRuntime.AppDomainAppPath, "web.config");
      }
      else
      {
        // Clears every cached setting so that the next read goes to the reopened file.
        offline = null;
        batchSize = null;
        traceLevel = null;
        systemMonitorParametersLoaded = false;
        forceRestartParametersLoaded = false;
        string configFilePath = null;
        string userFolder = null;

        string exePath = Application.ExecutablePath;
        userFolder = Application.UserAppDataPath;
        userFolder = userFolder.Substring(0, userFolder.LastIndexOf(Path.DirectorySeparatorChar)); // user folder
        // Rewrites a fixed company segment of the folder path to a shorter name.
        userFolder = userFolder.Replace("Northwind Labs", "Northwind");
        // configuration file is in subfolder
        configFilePath = Path.Combine(appConfigurationPath_DefaultValue, Path.GetFileName(exePath) + ".config");
        // For example, an executable App.exe resolves to userFolder\Configuration\App.exe.config.
        configFilePath = Path.Combine(userFolder, configFilePath);

        ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
        fileMap.ExeConfigFilename = configFilePath;
        // ConfigurationUserLevel.None opens exactly the mapped file. A missing file still yields
        // an object with empty settings.
        configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

        string val = GetStringValue("AppDataFolder");
        if (!string.IsNullOrEmpty(val))
          appDataPath = val;
        else
          appDataPath = appDataPath_DefaultValue;

        appConfigurationPath = appConfigurationPath_DefaultValue;

        val = GetStringValue("AppLogFolder");
        if (!string.IsNullOrEmpty(val))
          appLogPath = val;
        else
          appLogPath = appLogPath_DefaultValue;
        // absolute path
        appDataPath = Path.Combine(userFolder, appDataPath);
        appConfigurationPath = Path.Combine(userFolder, appConfigurationPath);
        appLogPath = Path.Combine(userFolder, appLogPath);

        AppConfigurationFolder = appConfigurationPath;
        AppConfigurationFilePath = configFilePath;
        AppDataFolder = appDataPath;
        AppLogFolder = appLogPath;
        AppRegistryPath = @"Software\" + Application.CompanyName + @"\" + Application.ProductName;
      }
    }

    public static void Save()
    {
      try
      {
        // Full mode writes every property, not only changed ones. Any failure is swallowed, so a
        // save that cannot write leaves no trace.
        configuration.Save(ConfigurationSaveMode.Full);
      }
      catch (Exception)
      {
      }
    }

    public static void ConfigureTraceListener(string fileName)
    {
      string baseDir = AppLogFolder;
      // For a rooted fileName the log lands exactly at fileName, because Path.Combine ignores
      // baseDir when its second argument is rooted. A relative name is placed under AppLogFolder.
      if (Path.IsPathRooted(fileName))
        baseDir = Path.GetDirectoryName(fileName);
      if (!Directory.Exists(baseDir))
      {
        Directory.CreateDirectory(baseDir);
      }

      // Removes every existing listener, so only this file listener stays attached to Trace.
      Trace.Listeners.Clear();
      DefaultTraceListener myListener = new DefaultTraceListener();
      myListener.LogFileName = Path.Combine(baseDir, fileName);
      Trace.Listeners.Add(myListener);
    }

    static int totalMemoryInMB = 0;
    static int TotalPhysicalMemory
    {
      get
      {
        // Zero marks the value as not yet loaded, so a reported total of 0 MB is queried again on
        // every read.
        if (totalMemoryInMB == 0)
        {
          totalMemoryInMB = FTSystemMemory.TotalPhysicalMemory;
        }
        return totalMemoryInMB;
      }
    }

    static bool forceRestartParametersLoaded = false;
    private static bool forceRestartEnabled;
    public static bool ForceRestartEnabled
    {
      get
      {
        GetForceRestartParameters();
        return forceRestartEnabled;
      }
      set
      {
        forceRestartEnabled = value;
      }
    }

    /// <summary>
    /// Loads once until Reset clears the flag. The flag is set even when parsing throws part way
    /// through, which keeps any tier already applied.
    /// </summary>
    static void GetForceRestartParameters()
    {
      if (forceRestartParametersLoaded == true)
      {
        return;
      }

      int totalMemoryInMB = TotalPhysicalMemory;

      // get those values if possible
      try
      {
        // read configuration
        // values in config file are formated as "2048:20480,4096:40960,6144:61440"
        string val = GetStringValue("ThresholdForRestart");
        // An empty or missing key disables forced restarts and keeps the default
        // thresholdForRestart of 524288.
        if (string.IsNullOrEmpty(val))
        {
          ForceRestartEnabled = false;
          forceRestartParametersLoaded = true;
          return;
        }

        ForceRestartEnabled = true;

        string[] options = val.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        // Every tier whose memory bound is at or below the machine's total overwrites the
        // threshold, so with ascending bounds the last fitting tier wins. At 6000 MB with
        // "2048:20480,4096:40960,6144:61440", the 4096 tier applies and gives 40960 * 1024 =
        // 41943040.
        foreach (string option in options)
        {
          string[] parameters = option.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
          if (totalMemoryInMB >= Convert.ToInt32(parameters[0]))
          {
            thresholdForRestart = Convert.ToInt32(parameters[1]); // value is in kb !!
            thresholdForRestart *= 1024; // convert to bytes
          }
        }
      }
      catch
      {
      }

      forceRestartParametersLoaded = true;
    }

    static bool systemMonitorParametersLoaded = false;
    /// <summary>
    /// These defaults hold until the matching key provides a tier that fits the machine's memory.
    /// </summary>
    private static int cpuThreshold = 50;
    private static int thresholdForRestart = 524288;
    private static int delayFactor = 1;
    private static int avgCount = 3;

    static void GetSystemMonitorParameters()
    {
      if (systemMonitorParametersLoaded == true)
      {
        return;
      }

      int totalMemoryInMB = TotalPhysicalMemory;

      // get those values if possible
      try
      {
        // read configuration
        // values in config file are formated as "2048:20480,4096:40960,6144:61440"
        string val = GetStringValue("CpuThreshold");
        // A missing key becomes "" through GetStringValue, which splits into no entries, so the
        // default is kept. CpuThreshold and DelayFactor both use the same "memoryMB:value" tier
        // selection as ThresholdForRestart.
        string[] options = val.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string option in options)
        {
          string[] parameters = option.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
          if (totalMemoryInMB >= Convert.ToInt32(parameters[0]))
          {
            cpuThreshold = Convert.ToInt32(parameters[1]);
          }
        }
      }
      catch
      {
      }

      try
      {
        // read configuration
        // values in config file are formated as "2048:20480,4096:40960,6144:61440"
        string val = GetStringValue("DelayFactor");
        string[] options = val.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string option in options)
        {
          string[] parameters = option.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
          if (totalMemoryInMB >= Convert.ToInt32(parameters[0]))
          {
            delayFactor = Convert.ToInt32(parameters[1]);
          }
        }
      }
      catch
      {
      }

      try
      {
        // A missing key gives 0, which is clamped up to 1, and values above 9 become 9. A
        // non-numeric value throws and resets the count to 3.
        avgCount = GetIntValue("AvgCount");
        if (avgCount <= 0)
        {
          avgCount = 1;
        }
        if (avgCount > 9)
        {
          avgCount = 9;
        }
      }
      catch
      {
        avgCount = 3;
      }

      systemMonitorParametersLoaded = true;
    }

    private static string appConfigurationFolder;
    private static string appConfigurationFilePath;
    private static string appDataFolder;
    private static string appLogFolder;
    private static string appRegistryPath;

    public static int CpuThreshold
    {
      get
      {
        GetSystemMonitorParameters();
        return cpuThreshold;
      }
    }

    public static int ThresholdForRestart
    {
      get
      {
        GetForceRestartParameters();
        return thresholdForRestart;
      }
    }

    public static int DelayFactor
    {
      get
      {
        GetSystemMonitorParameters();
        return delayFactor;
      }
    }

    public static int AvgCount
    {
      get
      {
        GetSystemMonitorParameters();
        return avgCount;
      }
    }

    /// <summary>
    /// Each typed getter passes GetValue's result through Convert. A missing key therefore becomes
    /// false, DateTime.MinValue, 0, 0m or "" rather than an error, while text that cannot be parsed
    /// throws.
    /// </summary>
    public static bool GetBooleanValue(string key)
    {
      return Convert.ToBoolean(GetValue(key, typeof(bool)));
    }

    public static DateTime GetDateValue(string key)
    {
      return Convert.ToDateTime(GetValue(key, typeof(DateTime)));
    }

    public static decimal GetDecimalValue(string key)
    {
      return Convert.ToDecimal(GetValue(key, typeof(decimal)));
    }

    public static string GetStringValue(string key)
    {
      return Convert.ToString(GetValue(key, typeof(string)));
    }

    public static int GetIntValue(string key)
    {
      return Convert.ToInt32(GetValue(key, typeof(int)));
    }

    /// <summary>
    /// Returns the raw string or null. In desktop mode this needs the configuration opened by
    /// Reset, and the type argument does not affect the result.
    /// </summary>
    public static object GetValue(string key, Type type)
    {
      if (UseWebConfigFile)
      {
        return WebConfigurationManager.AppSettings[key];
      }
      else
      {
        KeyValueConfigurationElement element = configuration.AppSettings.Settings[key];
        if (element == null)
        {
          return null;
        }
        return element.Value;
      }
    }

    /// <summary>
    /// Returns path string in format AppConfigurationFolder + CdoConstants.
    /// </summary>
    public static string GetCdoConstantsPath(string fileName)
    {
      // A null fileName becomes empty, and Path.Combine with "" returns the folder itself. For
      // example, GetCdoConstantsPath(null) gives AppConfigurationFolder\CdoConstants.
      if (fileName == null)
      {
        fileName = string.Empty;
      }
      string configPath = "CdoConstants";
      configPath = Path.Combine(AppConfigurationFolder, configPath);
      // filename can be a subfolder
      return Path.Combine(configPath, fileName);
    }

    /// <summary>
    /// Returns path string in format AppConfigurationFolder + DataSchemas.
    /// </summary>
    public static string GetDataSchemaPath(string fileName)
    {
      // A null fileName yields AppConfigurationFolder\DataSchemas itself.
      if (fileName == null)
      {
        fileName = string.Empty;
      }
      string configPath = "DataSchemas";
      configPath = Path.Combine(AppConfigurationFolder, configPath);
      // filename can be a subfolder
      return Path.Combine(configPath, fileName);
    }

    /// <summary>
    /// Returns path string in format AppConfigurationFolder + Mappings.
    /// </summary>
    public static string GetMappingsPath(string fileName)
    {
      // A null fileName yields AppConfigurationFolder\Mappings itself.
      if (fileName == null)
      {
        fileName = string.Empty;
      }
      string configPath = "Mappings";
      configPath = Path.Combine(AppConfigurationFolder, configPath);
      // filename can be a subfolder
      return Path.Combine(configPath, fileName);
    }

    /// <summary>
    /// Returns path string in format AppConfigurationFolder + Subscriptions.
    /// </summary>
    public static string GetSubscriptionsPath(string fileName)
    {
      // A null fileName yields AppConfigurationFolder\Subscriptions itself.
      if (fileName == null)
      {
        fileName = string.Empty;
      }
      string configPath = "Subscriptions";
      configPath = Path.Combine(AppConfigurationFolder, configPath);
      // filename can be a subfolder
      return Path.Combine(configPath, fileName);
    }
  }

  /// <summary>
  /// Class <c>FTDateTime</c> encapsulates property value regarding to how system should use date and time.
  /// </summary>
  public static class FTDateTime
  {
    /// <summary>
    /// Default value for member variable dateTimeMode is DataSetDateTime.Utc.
    /// </summary>
    private static DataSetDateTime dateTimeMode = DataSetDateTime.Utc;

    /// <summary>
    /// Describes how local times are mapped to time represented as Coordinated Universal Time (UTC) when a <see cref="FTDateTime"/> object is created or changed. 
    /// </summary> 
    public static DataSetDateTime DateTimeMode
    {
      get { return FTDateTime.dateTimeMode; }
      set { FTDateTime.dateTimeMode = value; }
    }

    /// <summary>
    /// Represents the current date and time.
    /// </summary>
    /// <returns>
    /// The current date and time, in UTC when DateTimeMode is Utc, otherwise in local time.
    /// </returns>
    public static DateTime Now
    {
      get 
      {
        if (dateTimeMode == DataSetDateTime.Utc)
        {
          return DateTime.UtcNow; // NOTE: UTC FORMAT IS EXPECTED IN CONTROLS (BINDING IS USING UNIVERSAL !!
        }
        else
        {          
          return DateTime.Now; // get current local time, set DateTime.Kind to Local !!
        }
      }
    }

    public static DateTime ToLocalTime(DateTime dt)
    {
      return dt.ToLocalTime();
    }

    public static DateTime ToUniversalTime(DateTime dt)
    {
      return dt.ToUniversalTime();
    }

    public static DateTime DbTimeToUniversalTime(DateTime dt)
    {
      // Any non-Utc value, Local included, keeps its ticks and is only relabelled as Utc. A stored
      // 10:00 stays 10:00 UTC with no offset applied.
      if (dt.Kind == DateTimeKind.Utc)
        return dt;
      else
      { // converts DateTime with Kind==DateTimeKind.Unspecified to DateTime with Kind==DateTimeKind.Utc
        return new DateTime(dt.Ticks, DateTimeKind.Utc); // conversion LocalTime -> UTC would fail, 'Kind' expected...
      }
    }

    public static DataSetDateTime ToDateTimeMode(string dateTimeMode)
    {
      try
      {
        if (string.IsNullOrEmpty(dateTimeMode))
        {
          return DataSetDateTime.UnspecifiedLocal;
        }
        else if (Enum.IsDefined(typeof(DataSetDateTime), dateTimeMode))
        {
          return (DataSetDateTime)Enum.Parse(typeof(DataSetDateTime), dateTimeMode);
        }
        else
        {
          return DataSetDateTime.UnspecifiedLocal;
        }
      }
      catch
      {
        return DataSetDateTime.UnspecifiedLocal;
      }
    }
  }
}
