/*
 * Drives the real main window against the web services to test remote subscriptions end to end.
 * The constructor installs the sample configuration, points the Outlook store at a temporary
 * folder and starts a UI timer that answers every modal dialog, then opens the form. Tests reach
 * the form's private fields by reflection, start a folder synchronisation and pump messages until
 * the sync agent finishes. Server rows are tagged with a per-instance GUID so that Dispose can
 * delete exactly this run's data along with the files, folders and registry values the run
 * created.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DraraNia.Controls;
using JaldaRel.Client.Synchronization;
using JaldaRel.Configuration;
using JaldaRel.Subscriptions;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Xunit;

namespace DraraNia.Tests.WebServices
{
	/// <summary>
	/// The remote sample subscription through the stand-in web services (tools/webservices.sh, port 8731), in the main
	/// window: subscription and mapping from the subscription service, the folder through the sync service, the licence
	/// from the admin service. The sample configuration is installed where FTSettings reads it; the Outlook store is the
	/// test's own; the user accepts the agreements, logs in as the server database's user and answers the no-licence dialog.
	/// </summary>
	[Collection("Settings")]
	public class WebServiceTests : IDisposable
	{
		/// <summary>
		/// Written to CompanyName on every row and item this instance creates, so cleanup and
		/// queries can pick out this run's data.
		/// </summary>
		private readonly string tag = Guid.NewGuid().ToString("N");
		private readonly string dir = Path.Combine(Path.GetTempPath(), "DraraNiaWeb" + Guid.NewGuid().ToString("N"));
		private readonly string[] installed = { "Subscriptions", "Mappings", "CdoConstants", "DataSchemas" };
		/// <summary>
		/// Field initialisers run before the constructor body, so this records the state before the
		/// form can create the folder.
		/// </summary>
		private readonly bool dataFolderExisted = Directory.Exists(FTSettings.AppDataFolder);
		/// <summary>
		/// Captured before the copy loop so Dispose deletes only the configuration folders this run
		/// added.
		/// </summary>
		private readonly string[] existed;
		/// <summary>
		/// This is the Windows Forms timer, so it ticks on the UI thread whenever messages are
		/// pumped, including inside a dialog's modal loop and during Application.DoEvents.
		/// </summary>
		private readonly Timer answer = new Timer { Interval = 100 };
		private readonly System.Collections.Generic.List<string> dialogs = new System.Collections.Generic.List<string>();
		private readonly SyncMainForm form;
		private DialogResult licenceAnswer = DialogResult.OK;

		// the licence check reads the entry assembly's version (see JobsTests)
		static WebServiceTests()
		{
			// RunClassConstructor runs that static constructor at most once per AppDomain, so its
			// setup is in place before any form here is built.
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Jobs.JobsTests).TypeHandle);
		}

		public WebServiceTests()
		{
			// Must be set before the form is created so the form's store opens under this
			// instance's temporary folder.
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", Path.Combine(dir, "Outlook"));
			string config = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries until it reaches the directory that contains the
			// DraraNia source folder.
			while (!Directory.Exists(Path.Combine(config, "DraraNia")))
				config = Path.GetDirectoryName(config);
			existed = installed.Where(name => Directory.Exists(Path.Combine(FTSettings.AppConfigurationFolder, name))).ToArray();
			foreach (string name in installed)
				foreach (string file in Directory.GetFiles(Path.Combine(config, "DraraNia", "Configuration", name)))
				{
					Directory.CreateDirectory(Path.Combine(FTSettings.AppConfigurationFolder, name));
					File.Copy(file, Path.Combine(FTSettings.AppConfigurationFolder, name, Path.GetFileName(file)), true);
				}
			answer.Tick += delegate
			{
				// The list is copied first because setting DialogResult closes a modal form, which
				// changes Application.OpenForms during the loop.
				foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
				{
					// A dialog still open on a later tick is recorded again, so the tests only
					// check whether a name is present.
					dialogs.Add(dialog.GetType().Name);
					if (dialog is FormPrivacyFolders)
					{
						foreach (ListViewItem item in dialog.Controls.OfType<ListView>().Single().Items)
							item.Checked = true;
						((Button)dialog.AcceptButton).PerformClick();
					}
					else
					{
						if (dialog is Login)
						{
							((Login)dialog).UserName = "DraraNia";
							dialog.Controls.Find("textBoxPassword", true).Single().Text = "DraraNia";
						}
						// Setting DialogResult ends ShowDialog with that value. FormNoLicense is
						// matched by name and gets licenceAnswer, while every other dialog gets
						// OK.
						dialog.DialogResult = dialog.GetType().Name == "FormNoLicense" ? licenceAnswer : DialogResult.OK;
					}
				}
			};
			answer.Start();
			form = new SyncMainForm();
			form.Show();
		}

		public void Dispose()
		{
			form.Dispose();
			answer.Dispose();
			// Deletes only rows tagged by this instance; the tombstone table is cleared
			// completely.
			Sql("DELETE FROM RemoteContacts WHERE CompanyName = @p0", tag);
			Sql("DELETE FROM RemoteContacts_Tombstone");
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", null);
			Directory.Delete(dir, true);
			File.Delete(FTSettings.GetSubscriptionsPath("Remote.xml"));
			foreach (string name in installed.Except(existed))
				Directory.Delete(Path.Combine(FTSettings.AppConfigurationFolder, name), true);
			if (!dataFolderExisted)
				Directory.Delete(FTSettings.AppDataFolder, true);
			// CreateSubKey opens the key or creates it, and DeleteValue with false does not throw
			// when a value is missing.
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

		private T Field<T>(string name)
		{
			// Reads a non-public instance field of the form, so a renamed field breaks these tests
			// only at run time.
			return (T)typeof(SyncMainForm).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form);
		}

		private FTSubscription Remote
		{
			get { return Field<FTSubscriptions>("subscriptions")["Remote"]; }
		}

		private string FolderDir
		{
			get { return Path.Combine(dir, "Outlook", "Personal Folders", "Contacts", "Remote"); }
		}

		// "Synchronize this folder" on the remote folder, to the run's end
		private void SynchronizeRemoteFolder()
		{
			FTSyncAgent agent = Field<FTSyncAgent>("syncAgent");
			FTFolderListView folderList = Field<FTFolderListView>("folderList");
			// The menu command acts on the focused item, so the remote folder has to be focused
			// before the click.
			folderList.FocusedItem = folderList.Items.Cast<ListViewItem>().Single(item => item.Text == "Contacts\\Remote");
			int runs = 0;
			System.ComponentModel.RunWorkerCompletedEventHandler completed = (s, e) => runs++;
			// Subscribes before the click so that a run finishing quickly is still counted.
			agent.RunWorkerCompleted += completed;
			Field<ToolStripItem>("mnuSynchronizeFolderNow").PerformClick();
			// Waits until at least one run has completed and the agent is idle, for no more than
			// 60 seconds. DoEvents lets the completion event and the dialog timer run on this
			// thread.
			for (DateTime end = DateTime.Now.AddSeconds(60); (runs == 0 || agent.IsBusy) && DateTime.Now < end; System.Threading.Thread.Sleep(10))
				Application.DoEvents();
			agent.RunWorkerCompleted -= completed;
			Assert.True(runs > 0 && !agent.IsBusy, "timed out: " + agent.FTSyncState + " " + agent.FTException);
		}

		private void NewContact(string firstName)
		{
			Directory.CreateDirectory(FolderDir);
			// Uses the same file name on every call, so a second call overwrites the first
			// contact. The modification time is one hour ago, in round-trip format.
			File.WriteAllText(Path.Combine(FolderDir, "A" + tag + ".xml"),
				"<item><property name=\"MessageClass\">IPM.Contact</property><property name=\"FirstName\">" + firstName + "</property>"
				+ "<property name=\"CompanyName\">" + tag + "</property>"
				+ "<property name=\"LastModificationTime\" type=\"DateTime\">" + DateTime.UtcNow.AddHours(-1).ToString("o") + "</property></item>");
		}

		[Fact]
		public void RemoteSubscriptionIsLoadedThroughTheService()
		{
			Assert.True(Remote.IsRemote);
			Assert.Equal("http://127.0.0.1:8731/FTClientLicenseProviderService.asmx", Remote.AdminWebServiceUrl);
			Assert.Equal("ID", Remote.SubItems[0].Mapping["ServerID"].ColumnName);
			// Each entry is formatted as folder:group, so this checks that the folder is listed
			// under the Remote group.
			Assert.Contains("Contacts\\Remote:Remote", Field<FTFolderListView>("folderList").Items.Cast<ListViewItem>().Select(item => item.Text + ":" + item.Group.Name));
		}

		[Fact]
		public void RemoteFolderSynchronisesBothWaysThroughTheSyncService()
		{
			// Server rows of 24 anchors come down in batches of BatchSize (10 here; a batch ends at an anchor), each call
			// with the anchors its session brings back.
			for (int i = 1; i <= 24; i++)
				Sql("INSERT INTO RemoteContacts (FirstName, CompanyName, AnchorCreated, AnchorUpdated) VALUES (@p0, @p1, UTC_TIMESTAMP() - INTERVAL @p2 SECOND, UTC_TIMESTAMP() - INTERVAL @p2 SECOND)", "Carl" + i, tag, i);
			int batches = 0;
			// Keeps the last batch number seen while downloading. With anchors 1 to 24 seconds
			// apart and batches of 10, that gives batches of 10, 10 and 4, so the count is 3.
			Field<FTSyncAgent>("syncAgent").SessionProgress += (s, e) => { if (e.SyncStage == Microsoft.Synchronization.SyncStage.DownloadingChanges) batches = e.BatchProgress.BatchNumber; };
			SynchronizeRemoteFolder();
			Assert.Equal(3, batches);
			Assert.Equal(24, Directory.GetFiles(FolderDir, "*.xml").Count(file => File.ReadAllText(file).Contains("Carl")));
			NewContact("Anna");
			System.Threading.Thread.Sleep(1100); // the server's anchors are whole seconds: a row of the last run's second could be missed
			// Bert has to come down and Anna has to go up in the same second run.
			Sql("INSERT INTO RemoteContacts (FirstName, CompanyName) VALUES ('Bert', @p0)", tag);
			SynchronizeRemoteFolder();
			Assert.IsType<FTDbServerSyncProviderProxy>(Field<FTSyncAgent>("syncAgent").RemoteProvider);
			Assert.Equal(new object[] { "Anna", "Bert" }, Sql("SELECT FirstName FROM RemoteContacts WHERE CompanyName = @p0 AND FirstName NOT LIKE 'Carl%' ORDER BY FirstName", tag));
			string[] items = Directory.GetFiles(FolderDir, "*.xml").Select(File.ReadAllText).ToArray();
			Assert.Contains(items, text => text.Contains("Bert"));
			// The uploaded item's text must contain the ID the server assigned to Anna's row.
			Assert.Contains(Convert.ToString(Sql("SELECT ID FROM RemoteContacts WHERE FirstName = 'Anna'")[0]), items.Single(text => text.Contains("Anna")));
		}

		[Fact]
		public void LicenceRefusedByTheAdminServiceLeadsToTheNoLicencePath()
		{
			// Makes the timer answer FormNoLicense with Cancel instead of OK.
			licenceAnswer = DialogResult.Cancel;
			FTSubscriptionItem item = Remote.SubItems[0];
			item.WebServiceAuthentication = FTAuthenticationMode.Custom; // the user logs in to the service first
			SynchronizeRemoteFolder();
			Assert.Contains("FormNoLicense", dialogs);
			Assert.Contains("Login", dialogs);
			// With the licence refused, the item keeps user ID 0, no items arrive and the run does
			// not end as Succeeded.
			Assert.Equal((object)0, item.UserID);
			Assert.False(Directory.Exists(FolderDir) && Directory.GetFiles(FolderDir, "*.xml").Length > 0);
			Assert.NotEqual(FTSyncState.Succeeded, Field<FTSyncAgent>("syncAgent").FTSyncState);
		}
	}
}
