using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using JaldaRel.Client.OutlookItems.CdoConstants;
using JaldaRel.Client.Synchronization;
using JaldaRel.Configuration;
using JaldaRel.Subscriptions;
using Microsoft.Synchronization.Data;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Redemption;
using Xunit;

namespace DraraNia.Tests.WebServices
{
	/// <summary>
	/// The remote sample subscription through the stand-in web services (tools/webservices.sh, port 8731): subscription
	/// and mapping from the subscription service, the folder through the sync service.
	/// The sample configuration is installed where FTSettings reads it; the Outlook store is the test's own.
	/// </summary>
	[Collection("Settings")]
	public class WebServiceTests : IDisposable
	{
		private readonly string tag = Guid.NewGuid().ToString("N");
		private readonly string dir = Path.Combine(Path.GetTempPath(), "DraraNiaWeb" + Guid.NewGuid().ToString("N"));
		private readonly string config;
		private readonly string[] installed = { "Subscriptions", "Mappings", "CdoConstants", "DataSchemas", "License" };
		private readonly bool dataFolderExisted = Directory.Exists(FTSettings.AppDataFolder);
		private readonly string[] existed;

		public WebServiceTests()
		{
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", Path.Combine(dir, "Outlook"));
			config = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(config, "014_DraraNia")))
				config = Path.GetDirectoryName(config);
			config = Path.Combine(config, "014_DraraNia", "Configuration");
			existed = installed.Where(name => Directory.Exists(Path.Combine(FTSettings.AppConfigurationFolder, name))).ToArray();
			foreach (string name in installed.Take(4))
				foreach (string file in Directory.GetFiles(Path.Combine(config, name)))
				{
					Directory.CreateDirectory(Path.Combine(FTSettings.AppConfigurationFolder, name));
					File.Copy(file, Path.Combine(FTSettings.AppConfigurationFolder, name, Path.GetFileName(file)), true);
				}
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			Sql("DELETE FROM Contacts_Tombstone WHERE ID IN (SELECT ID FROM Contacts WHERE CompanyName = @p0)", tag);
			Sql("DELETE FROM Contacts WHERE CompanyName = @p0", tag);
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", null);
			Directory.Delete(dir, true);
			foreach (string name in installed.Except(existed))
				if (Directory.Exists(Path.Combine(FTSettings.AppConfigurationFolder, name)))
					Directory.Delete(Path.Combine(FTSettings.AppConfigurationFolder, name), true);
			if (!dataFolderExisted)
				Directory.Delete(FTSettings.AppDataFolder, true);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(FTSettings.AppRegistryPath + "\\Subscriptions"))
				foreach (string name in new[] { "Sample", "Remote" })
					key.DeleteValue(name, false);
		}

		private object[] Sql(string text, params object[] values)
		{
			System.Collections.Generic.List<object> result = new System.Collections.Generic.List<object>();
			using (MySqlConnection connection = new MySqlConnection(Foundation.SettingsFixture.ConnectionString))
			{
				connection.Open();
				MySqlCommand command = new MySqlCommand(text, connection);
				for (int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@p" + i, values[i]);
				using (MySqlDataReader reader = command.ExecuteReader())
					while (reader.Read())
						result.Add(reader.GetValue(0));
			}
			return result.ToArray();
		}

		[Fact]
		public void FolderSynchronisesBothWaysThroughTheSyncService()
		{
			// the remote subscription and its mapping as the subscription service gives them
			FTSubscription pointer = new FTSubscriptions().GetSubscriptions(File.ReadAllBytes(Path.Combine(config, "Remote.xml")))[0];
			FTSubscriptionItem item;
			using (FTSubscriptionProviderServiceProxy service = new FTSubscriptionProviderServiceProxy(
				new FTSubscriptionProviderService.FTSubscriptionProviderService { Url = pointer.WebServiceUrl }, pointer))
			{
				item = new FTSubscriptions().GetSubscriptions(service.ReadSubscription(pointer.Name))[0].SubItems[0];
				item.Mapping = new FTMapping(service.ReadMapping(item.MappingName));
			}
			item.ServerFilters.Add(new FTSubscriptionFilter("CompanyName", "String", FTFilterOperator.Equals, tag));
			item.ClientFilters.Add(new FTSubscriptionFilter("CompanyName", "String", FTFilterOperator.Equals, tag));
			FTCdoConstants.Clear();
			FTCdoPropertySets.Add(Path.Combine(config, "CdoConstants", "CdoPropSets.xml"), null);
			foreach (string name in new[] { "Common", "Contacts" })
				FTCdoConstants.Add(Path.Combine(config, "CdoConstants", "Cdo" + name + ".xml"), Path.Combine(config, "DataSchemas", "CdoConstants.xsd"));

			FTOutlookSyncProvider local = new FTOutlookSyncProvider("Data Source=" + Path.Combine(dir, "DraraNia.sdf"));
			FTSyncAgent agent = new FTSyncAgent(new FTSubscriptions()) { LocalProvider = local, Offline = false };
			// what the form's DoWork does for one folder, with the remote provider the form makes for a sync URL
			agent.DoWork += delegate (object sender, DoWorkEventArgs e)
			{
				agent.Reset();
				local.CancellationPending = false;
				local.SubscriptionItem = item;
				FTDbServerSyncProviderProxy remote = new FTDbServerSyncProviderProxy(
					new FTDbServerSyncProviderService.FTDbServerSyncProviderService { Url = item.WebServiceUrl }, item, FTSyncOption.SingleFolder);
				remote.ChangesApplied += (s, a) => local.UpdatePrimaryKey(a.Context.DataSet.Tables[0].GetChanges(DataRowState.Added));
				agent.RemoteProvider = remote;
				agent.SyncParameters.Add("@FT_SyncUserID", item.UserID);
				SyncTable table = new SyncTable(item.TableName) { SyncDirection = item.SyncDirection, SyncGroup = new SyncGroup("Group #" + item.FolderID) };
				if (!local.TableExists(item.TableName))
				{
					local.BeginTransaction(null);
					local.CreateSchema(table, remote.GetSchema(new Collection<string> { item.TableName }, null));
					local.EndTransaction(true, null);
				}
				table.CreationOption = TableCreationOption.UseExistingTableOrFail;
				agent.SyncTables.Add(table);
				local.OutlookSession.FixFolderName(item);
				e.Cancel = !local.DoAsyncChangeTracking();
			};
			Action run = delegate
			{
				using (ManualResetEvent done = new ManualResetEvent(false))
				{
					RunWorkerCompletedEventHandler completed = (s, e) => done.Set();
					agent.RunWorkerCompleted += completed;
					agent.StartSynchronization(new FTSyncParameters(item.FolderID, FTSyncOption.SingleFolder) { SubscriptionItem = item });
					Assert.True(done.WaitOne(60000));
					agent.RunWorkerCompleted -= completed;
				}
				local.CloseOutlookSession();
				Assert.True(FTSyncState.Succeeded == agent.FTSyncState, agent.FTSyncState + ": " + agent.FTException + (agent.FTException == null ? null : agent.FTException.InnerException));
				local.SetSyncInitialized(item.TableName, true, null, null);
			};
			try
			{
				IRDOFolder folder = local.OutlookSession.GetFolder(item) ?? local.OutlookSession.CreateFolder(item);
				// a contact written in the folder as a person would write it, and a row added on the server
				File.WriteAllText(Path.Combine(dir, "Outlook", RDOSession.DefaultStoreName, item.FolderName.Replace('\\', Path.DirectorySeparatorChar), "A" + tag + ".xml"),
					"<item><property name=\"MessageClass\">IPM.Contact</property><property name=\"FirstName\">Anna</property>"
					+ "<property name=\"CompanyName\">" + tag + "</property>"
					+ "<property name=\"LastModificationTime\" type=\"DateTime\">" + DateTime.UtcNow.AddHours(-1).ToString("o") + "</property></item>");
				Sql("INSERT INTO Contacts (FirstName, CompanyName) VALUES ('Bert', @p0)", tag);
				run();
				run();
				Assert.Equal(new object[] { "Anna", "Bert" }, Sql("SELECT FirstName FROM Contacts WHERE CompanyName = @p0 ORDER BY FirstName", tag));
				Assert.NotNull(folder.Items.Find("FirstName = 'Bert'"));
				Assert.Equal(Convert.ToString(Sql("SELECT ID FROM Contacts WHERE FirstName = 'Anna' AND CompanyName = @p0", tag)[0]),
					folder.Items.Find("FirstName = 'Anna'").UserProperties.Find("ServerID", true).Value);
			}
			finally
			{
				local.CloseOutlookSession();
				local.Connection.Close();
				agent.Dispose();
			}
		}
	}
}
