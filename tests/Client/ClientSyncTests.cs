/*
 * Drives one folder's synchronisation end to end: each test writes contacts as XML files into the
 * Outlook folder or rows into the server's Contacts table, calls Run, and then checks the other
 * side. The constructor loads the CDO constants and the sample subscription's Contacts item, adds
 * a CompanyName filter equal to a fresh tag on both sides, and hooks Prepare to the agent's DoWork
 * so that every run builds its remote provider and sync table anew. Run waits for
 * RunWorkerCompleted, closes the Outlook session, records the tagged server IDs and, after a
 * success, marks the table initialised. Dispose deletes every recorded row with its tombstone,
 * then the temporary folder.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.IO;
using System.Threading;
using JaldaRel.Client.OutlookItems.CdoConstants;
using JaldaRel.Client.Synchronization;
using JaldaRel.Server.Synchronization;
using JaldaRel.Subscriptions;
using Microsoft.Synchronization.Data;
using MySql.Data.MySqlClient;
using Redemption;
using Xunit;

namespace DraraNia.Tests.Client
{
	/// <summary>
	/// The sample's Contacts folder synchronised by FTSyncAgent with FTOutlookSyncProvider (stand-in Outlook store and
	/// .sdf of the test's own) and FTDbServerSyncProvider (MariaDB). The test's rows and items carry its own
	/// CompanyName, which the server and client filters ask for; the rows are removed afterwards.
	/// </summary>
	[Collection("Settings")]
	public class ClientSyncTests : IDisposable
	{
		/// <summary>
		/// Fresh for each test instance, so the CompanyName filters keep this test's rows apart
		/// from anything else on the shared server; Dispose also finds its rows by it.
		/// </summary>
		private readonly string tag = Guid.NewGuid().ToString("N");
		/// <summary>
		/// One temporary folder per instance holds both the Outlook store and the .sdf file;
		/// Dispose deletes it recursively.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), "DraraNiaClient" + Guid.NewGuid().ToString("N"));
		private readonly string config;
		private readonly string connectionString = Foundation.SettingsFixture.ConnectionString;
		private readonly FTSubscriptionItem item;
		private readonly FTOutlookSyncProvider local;
		private readonly FTSyncAgent agent = new FTSyncAgent(new FTSubscriptions());
		private readonly IRDOFolder folder;
		/// <summary>
		/// Server IDs are gathered after every run as well as in Dispose, so a row the test later
		/// deletes on the server is still known and its tombstone can be removed.
		/// </summary>
		private readonly System.Collections.Generic.HashSet<object> ids = new System.Collections.Generic.HashSet<object>();
		/// <summary>
		/// Property tag used through IRDOMail.Fields to read and write the contact's first name,
		/// which the tests compare with the server's FirstName column.
		/// </summary>
		private const int PR_GIVEN_NAME = 0x3A06001E;

		public ClientSyncTests()
		{
			// Points the Outlook store at this instance's folder, which FolderDir also builds on;
			// it is set before the provider and its session are created.
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", Path.Combine(dir, "Outlook"));
			config = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries to the first directory that contains DraraNia; if no
			// ancestor has one, GetDirectoryName reaches null and Path.Combine throws.
			while (!Directory.Exists(Path.Combine(config, "DraraNia")))
				config = Path.GetDirectoryName(config);
			config = Path.Combine(config, "DraraNia", "Configuration");
			// The constant tables are static, so they are cleared first to drop entries from
			// earlier tests; the property sets are then loaded without a schema, and the Common
			// and Contacts constants are checked against CdoConstants.xsd.
			FTCdoConstants.Clear();
			FTCdoPropertySets.Add(Path.Combine(config, "CdoConstants", "CdoPropSets.xml"), null);
			foreach (string name in new[] { "Common", "Contacts" })
				FTCdoConstants.Add(Path.Combine(config, "CdoConstants", "Cdo" + name + ".xml"), Path.Combine(config, "DataSchemas", "CdoConstants.xsd"));

			FTSubscriptions subscriptions = new FTSubscriptions();
			subscriptions.Add(Path.Combine(config, "Subscriptions", "Sample.xml"));
			// Find returns null when the subscription has no item named Contacts, and the next
			// line then throws.
			item = subscriptions["Sample"].SubItems.Find(i => i.Name == "Contacts");
			item.Mapping = new FTMapping(Path.Combine(config, "Mappings", item.MappingName + ".xml"));
			// The item connects straight to the test database rather than through the
			// subscription's named connection.
			item.Connection = new FTConnection(new ConnectionStringSettings("Default", connectionString, "MySql.Data.MySqlClient"), null);
			// The server filter limits which server rows come down and the client filter limits
			// which Outlook items go up; ClientFilterKeepsOtherItemsOut checks the client side.
			item.ServerFilters.Add(new FTSubscriptionFilter("CompanyName", "String", FTFilterOperator.Equals, tag));
			item.ClientFilters.Add(new FTSubscriptionFilter("CompanyName", "String", FTFilterOperator.Equals, tag));

			Directory.CreateDirectory(dir);
			local = new FTOutlookSyncProvider("Data Source=" + Path.Combine(dir, "DraraNia.sdf"));
			agent.LocalProvider = local;
			agent.Offline = false;
			// DoWork raises Prepare for every run, so each run gets a new remote provider and a
			// new sync table.
			agent.DoWork += Prepare;
			// The folder opened here is also what FolderDir names and what Find searches.
			folder = local.OutlookSession.GetFolder(item);
		}

		public void Dispose()
		{
			// The session and the .sdf connection are closed before the directory is deleted
			// further down.
			local.CloseOutlookSession();
			local.Connection.Close();
			agent.Dispose();
			// Picks up tagged rows that no Run recorded, such as rows inserted after the last run.
			ids.UnionWith(Sql("SELECT ID FROM Contacts WHERE CompanyName = @p0", tag));
			foreach (object id in ids)
			{
				Sql("DELETE FROM Contacts WHERE ID = @p0", id);
				Sql("DELETE FROM Contacts_Tombstone WHERE ID = @p0", id);
			}
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", null);
			Directory.Delete(dir, true);
		}

		// what the form's DoWork does for one folder (PrepareForSynchronization)
		private void Prepare(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			// The agent is reset before the item and the new remote provider are set; the sync
			// table is added only after the local table exists, because its creation option
			// accepts no other case.
			agent.Reset();
			local.CancellationPending = false;
			local.SubscriptionItem = item;
			FTDbServerSyncProvider remote = new FTDbServerSyncProvider(item);
			// After the server applies a batch, the rows added in it go to UpdatePrimaryKey;
			// ItemsCreatedInOutlookReachServer checks the result through the item's ServerID user
			// property.
			remote.ChangesApplied += (s, a) => local.UpdatePrimaryKey(a.Context.DataSet.Tables[0].GetChanges(DataRowState.Added));
			agent.RemoteProvider = remote;
			// The user ID from AuthenticateUser(null) travels with the run as the @FT_SyncUserID
			// parameter.
			agent.SyncParameters.Add("@FT_SyncUserID", remote.AuthenticateUser(null));
			SyncTable table = new SyncTable(item.TableName);
			table.SyncDirection = item.SyncDirection;
			table.SyncGroup = new SyncGroup("Group #" + item.FolderID);
			// Only the first run of an instance creates the local table, from the server's schema
			// and inside a transaction; later runs reuse it.
			if (!local.TableExists(item.TableName))
			{
				local.BeginTransaction(null);
				local.CreateSchema(table, remote.GetSchema(new Collection<string> { item.TableName }, null));
				local.EndTransaction(true, null);
			}
			table.CreationOption = TableCreationOption.UseExistingTableOrFail;
			agent.SyncTables.Add(table);
			local.OutlookSession.FixFolderName(item);
			// A false result from DoAsyncChangeTracking cancels the run.
			e.Cancel = !local.DoAsyncChangeTracking();
			e.Result = e.Argument;
		}

		// one run of the folder, as the form starts it and finishes it
		private void Run(FTSyncState expected = FTSyncState.Succeeded)
		{
			// Waits at most 60 s for completion; the handler is removed afterwards so that a later
			// run cannot set this event once the using block has disposed it.
			using (ManualResetEvent done = new ManualResetEvent(false))
			{
				System.ComponentModel.RunWorkerCompletedEventHandler completed = (s, e) => done.Set();
				agent.RunWorkerCompleted += completed;
				// SingleFolder runs only the folder whose ID is passed.
				FTSyncParameters parameters = new FTSyncParameters(item.FolderID, FTSyncOption.SingleFolder);
				parameters.SubscriptionItem = item;
				agent.StartSynchronization(parameters);
				Assert.True(done.WaitOne(60000));
				agent.RunWorkerCompleted -= completed;
			}
			local.CloseOutlookSession();
			ids.UnionWith(Sql("SELECT ID FROM Contacts WHERE CompanyName = @p0", tag));
			// Only a successful run marks the table as initialised; a stopped or failed run leaves
			// the mark as it was.
			if (agent.FTSyncState == FTSyncState.Succeeded)
				local.SetSyncInitialized(item.TableName, true, null, null);
			// The failure message carries the state, the exception and its inner exception.
			Assert.True(expected == agent.FTSyncState, agent.FTSyncState + ": " + agent.FTException + (agent.FTException == null ? null : agent.FTException.InnerException));
		}

		private object[] Sql(string text, params object[] values)
		{
			System.Collections.Generic.List<object> result = new System.Collections.Generic.List<object>();
			using (MySqlConnection connection = new MySqlConnection(connectionString))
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

		// a contact in the folder; the file is the item, as a person would write it
		private string NewContact(string firstName, string companyName)
		{
			// An uppercase 32-digit GUID serves as both the entry ID and the file name, and Find
			// looks items up by it.
			string entryID = Guid.NewGuid().ToString("N").ToUpper();
			// The values go into the XML unescaped; LastModificationTime is set one hour back, in
			// UTC and in round-trip "o" format.
			File.WriteAllText(Path.Combine(FolderDir, entryID + ".xml"),
				"<item><property name=\"MessageClass\">IPM.Contact</property><property name=\"FirstName\">" + firstName + "</property>"
				+ "<property name=\"CompanyName\">" + companyName + "</property>"
				+ "<property name=\"LastModificationTime\" type=\"DateTime\">" + DateTime.UtcNow.AddHours(-1).ToString("o") + "</property></item>");
			return entryID;
		}

		private string FolderDir
		{
			get { return Path.Combine(dir, "Outlook", RDOSession.DefaultStoreName, folder.Name); }
		}

		private IRDOMail Find(string filter)
		{
			return folder.Items.Find(filter);
		}

		private string FirstName(string entryID)
		{
			// Find returns null for an unknown entry ID, and reading Fields then throws.
			return (string)Find("EntryID = '" + entryID + "'").Fields[PR_GIVEN_NAME];
		}

		private string ServerFirstNames()
		{
			// Sorted, comma-joined first names of the tagged rows, so two uploaded contacts
			// compare as one string such as "Anna,Bert".
			return string.Join(",", Array.ConvertAll(Sql("SELECT FirstName FROM Contacts WHERE CompanyName = @p0 ORDER BY FirstName", tag), Convert.ToString));
		}

		[Fact]
		public void ItemsCreatedInOutlookReachServer()
		{
			string anna = NewContact("Anna", tag);
			NewContact("Bert", tag);
			Run();
			Assert.Equal("Anna,Bert", ServerFirstNames());
			// Indexing [0] throws if no matching row reached the server.
			object id = Sql("SELECT ID FROM Contacts WHERE CompanyName = @p0 AND FirstName = 'Anna'", tag)[0];
			Assert.Equal(Convert.ToString(id), Find("EntryID = '" + anna + "'").UserProperties.Find("ServerID", true).Value);
		}

		[Fact]
		public void ClientFilterKeepsOtherItemsOut()
		{
			// The company name contains the tag but does not equal it, so the Equals client filter
			// keeps this item out of the upload.
			string other = "Other" + tag;
			NewContact("Carl", other);
			Run();
			Assert.Empty(Sql("SELECT ID FROM Contacts WHERE CompanyName = @p0", other));
		}

		[Fact]
		public void ServerInsertUpdateDeleteReachOutlook()
		{
			Sql("INSERT INTO Contacts (FirstName, CompanyName) VALUES ('Dora', @p0)", tag);
			Run();
			// The item is found by its CompanyName, since the row was created on the server and
			// its entry ID is known only after the download.
			string dora = Find("CompanyName = '" + tag + "'").EntryID;
			Assert.Equal("Dora", FirstName(dora));

			Thread.Sleep(1100); // the server's anchors are whole seconds
			Sql("UPDATE Contacts SET FirstName = 'Doris' WHERE CompanyName = @p0", tag);
			Run();
			Assert.Equal("Doris", FirstName(dora));

			Thread.Sleep(1100);
			Sql("DELETE FROM Contacts WHERE CompanyName = @p0", tag);
			Run();
			Assert.Null(Find("EntryID = '" + dora + "'"));
		}

		[Fact]
		public void ItemChangedAndItemDeletedInOutlookReachServer()
		{
			string eva = NewContact("Eva", tag), fritz = NewContact("Fritz", tag);
			Run();
			Thread.Sleep(600); // the change tracking takes changes within half a second of the last one for its own
			IRDOMail mail = Find("EntryID = '" + eva + "'");
			mail.Fields[PR_GIVEN_NAME] = "Eve";
			mail.Save();
			// Once this item is deleted, the renamed item is the only tagged row left on the
			// server.
			Find("EntryID = '" + fritz + "'").Delete();
			Run();
			Assert.Equal("Eve", ServerFirstNames());
		}

		[Fact]
		public void ResetFolderResynchronisesFolder()
		{
			string gina = NewContact("Gina", tag);
			Run();
			// changed behind the change tracking's back: the item keeps its time
			string file = Path.Combine(FolderDir, gina + ".xml");
			// The text is replaced in the file while LastModificationTime stays the same, so the
			// next run sees no change and the wrong name remains.
			File.WriteAllText(file, File.ReadAllText(file).Replace(">Gina<", ">Wrong<"));
			Run();
			Assert.Equal("Wrong", FirstName(gina));

			// ResetFolder has to report true; the run that follows brings the server's value back
			// into the item.
			Assert.True(local.ResetFolder(item));
			Run();
			Assert.Equal("Gina", FirstName(gina));
		}

		[Fact]
		public void FailedOutlookQueryDeletesNothing()
		{
			NewContact("Ida", tag);
			Run();
			// The run after this filter is still expected to end as Succeeded, and the row
			// uploaded earlier has to stay on the server.
			item.ClientFilters.Add(new FTSubscriptionFilter("Company Name", "String", FTFilterOperator.Equals, tag)); // no such column
			Run();
			Assert.Equal("Ida", ServerFirstNames());
		}

		[Fact]
		public void StoppingRunningSynchronizationEndsAsStopped()
		{
			NewContact("Hugo", tag);
			// Stops the agent as soon as the provider starts reading Outlook items; the run must
			// end as Stopped, with no tagged row uploaded.
			local.GettingOutlookItems += (s, e) => agent.StopSynchronization();
			Run(FTSyncState.Stopped);
			Assert.Empty(Sql("SELECT ID FROM Contacts WHERE CompanyName = @p0", tag));
		}
	}
}
