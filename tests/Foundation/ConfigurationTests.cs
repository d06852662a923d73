/*
 * Checks the static FTSettings against the configuration file written by SettingsFixture: where
 * the paths point, which values are read, and that Offline can be saved into a file that lacks it.
 * Reset comes before every read so values cached by earlier tests don't leak in.
 */
using System.IO;
using JaldaRel.Configuration;
using Xunit;

namespace DraraNia.Tests.Foundation
{
	[Collection("Settings")]
	public class ConfigurationTests
	{
		[Fact]
		public void SettingsComeFromTheMappedConfigurationFile()
		{
			FTSettings.Reset();
			string baseFolder = Path.GetDirectoryName(FTSettings.AppConfigurationFolder);
			// The file is named after the executable plus ".config" and sits in a Configuration
			// folder under the base folder; the relative AppLogFolder value "TestLogs" resolves
			// against that same base.
			Assert.Equal(Path.Combine(baseFolder, "Configuration", Path.GetFileName(System.Windows.Forms.Application.ExecutablePath) + ".config"), FTSettings.AppConfigurationFilePath);
			Assert.Equal(Path.Combine(baseFolder, "TestLogs"), FTSettings.AppLogFolder);
			Assert.Equal(Path.Combine(baseFolder, "Configuration", "Subscriptions", "Sample.xml"), FTSettings.GetSubscriptionsPath("Sample.xml"));
			Assert.EndsWith(@"\" + System.Windows.Forms.Application.ProductName, FTSettings.AppRegistryPath);
			Assert.True(FTSettings.Offline);
			Assert.Equal("bugs@example.org", FTSettings.GetStringValue("BugReportEmail"));
			Assert.Equal(10, FTSettings.BatchSize);
			Assert.Equal("MySql.Data.MySqlClient", FTSettingsEx.ConnectionSettings(FTSettingsEx.DefaultConnectionName).ProviderName);
		}

		[Fact]
		public void OfflineIsWrittenToAConfigurationWithoutIt()
		{
			// The original text is written back in finally and the settings reset, so later tests
			// in the collection see the fixture's file again.
			string saved = File.ReadAllText(FTSettings.AppConfigurationFilePath);
			try
			{
				File.WriteAllText(FTSettings.AppConfigurationFilePath, "<?xml version=\"1.0\"?><configuration><appSettings /></configuration>");
				FTSettings.Reset();
				// A file with no Offline key reads as online.
				Assert.False(FTSettings.Offline);
				FTSettings.Offline = true;
				FTSettings.Save();
				FTSettings.Reset();
				Assert.True(FTSettings.Offline);
			}
			finally
			{
				File.WriteAllText(FTSettings.AppConfigurationFilePath, saved);
				FTSettings.Reset();
			}
		}
	}
}
