/*
 * Writes the test configuration (connection string, Offline, log folder, bug-report key and a
 * trace switch) into the file that FTSettings reads, keeping the earlier text and whether the
 * folder already existed; Dispose puts both back. Both static settings classes are reset after
 * every write so that they read the file again.
 */
using System;
using System.IO;
using JaldaRel.Configuration;
using Xunit;

// FTSettings and FTSettingsEx are static and read one file per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraraNia.Tests.Foundation
{
	/// <summary>Writes a configuration file where FTSettings reads it, and puts back what was there.</summary>
	public sealed class SettingsFixture : IDisposable
	{
		/// <summary>
		/// Other tests also use this connection string directly, without going through the
		/// settings.
		/// </summary>
		public const string ConnectionString = "Server=127.0.0.1;Port=3306;Database=DraraNia;Uid=DraraNia;Pwd=DraraNia;SslMode=None";
		readonly string path, saved;
		readonly bool created;

		public SettingsFixture()
		{
			// Reset first so that the path is worked out again and not taken from an earlier
			// cache.
			FTSettings.Reset();
			path = FTSettings.AppConfigurationFilePath;
			// Recorded before CreateDirectory so that Dispose removes the folder only when this
			// fixture created it.
			created = !Directory.Exists(Path.GetDirectoryName(path));
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// Null means no file existed before; Dispose then deletes the file instead of
			// restoring it.
			saved = File.Exists(path) ? File.ReadAllText(path) : null;
			File.WriteAllText(path, "<?xml version=\"1.0\"?><configuration>"
				+ "<connectionStrings><add name=\"Default\" connectionString=\"" + ConnectionString + "\" providerName=\"MySql.Data.MySqlClient\" /></connectionStrings>"
				+ "<appSettings><add key=\"Offline\" value=\"true\" /><add key=\"AppLogFolder\" value=\"TestLogs\" /><add key=\"BugReportEmail\" value=\"bugs@example.org\" /></appSettings>"
				+ "<system.diagnostics><switches><add name=\"DefaultSwitch\" value=\"Error\" /></switches></system.diagnostics>"
				+ "</configuration>");
			FTSettings.Reset();
			FTSettingsEx.Reset();
		}

		public void Dispose()
		{
			if (saved != null)
				File.WriteAllText(path, saved);
			else
				File.Delete(path);
			if (created)
				Directory.Delete(Path.GetDirectoryName(path));
			FTSettings.Reset();
			FTSettingsEx.Reset();
		}
	}

	/// <summary>
	/// Test classes marked [Collection("Settings")] share one instance of the fixture for the whole
	/// run.
	/// </summary>
	[CollectionDefinition("Settings")]
	public class SettingsCollection : ICollectionFixture<SettingsFixture> { }
}
