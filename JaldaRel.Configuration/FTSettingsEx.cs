/*
 * Caches the connection strings for the application, taken from web.config or from the same
 * desktop config file FTSettings resolves. The collection is loaded on first use and kept until
 * Reset sets it back to null. ConnectionSettings and ConnectionNames both trigger the load.
 */
using System.Configuration;
using System.Configuration.Provider;
using System.Web.Configuration;

namespace JaldaRel.Configuration
{
  public static class FTSettingsEx
  {
    /// <summary>
    /// This is separate from FTSettings.UseWebConfigFile, so both flags must agree for the two
    /// classes to read the same file.
    /// </summary>
    public static bool UseWebConfigFile = false;

    static ConnectionStringSettingsCollection connStringSettings;
    public static readonly string DefaultConnectionName = "Default";

    static FTSettingsEx()
    {
      Reset();
    }

    public static void Reset()
    {
      connStringSettings = null;
    }

    static void LoadConnectionStringSettings()
    {
      if (connStringSettings == null)
      {
        if (UseWebConfigFile)
        {
          ConnectionStringsSection section = WebConfigurationManager.GetSection("connectionStrings") as ConnectionStringsSection;
          connStringSettings = section.ConnectionStrings;
        }
        else
        {
          ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
          // Reading AppConfigurationFilePath can itself run FTSettings.Reset when the path is not
          // yet known.
          fileMap.ExeConfigFilename = FTSettings.AppConfigurationFilePath;
          System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
          connStringSettings = config.ConnectionStrings.ConnectionStrings;
        }
      }
    }

    public static ConnectionStringSettings ConnectionSettings(string name)
    {
      LoadConnectionStringSettings();
      // A name that is not present gives null.
      ConnectionStringSettings settings = connStringSettings[name];
      if (settings == null)
        return null;

      return settings;
    }

    public static string[] ConnectionNames
    {
      get 
      { 
        LoadConnectionStringSettings();
        // An empty collection yields null rather than an empty array. Names come back in
        // collection order.
        if ((connStringSettings == null) || (connStringSettings.Count == 0))
          return null;

        string[] names = new string[connStringSettings.Count];
        for (int i = 0; i < connStringSettings.Count; i++)
        {
          ConnectionStringSettings settings = connStringSettings[i];
          names[i] = settings.Name;
        }
        return names;
      }
    }
  }
}
