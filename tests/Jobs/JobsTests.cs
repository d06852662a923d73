/*
 * Runs the main window's synchronisation jobs through its menu items. The constructor copies the
 * configuration folders into the settings folder (without the remote sample), starts a 100 ms
 * timer whose Answer handler clicks through any modal dialog, shows SyncMainForm and waits until
 * its agent is idle. Dispose removes the tagged server rows with their tombstones, the store, the
 * folders it added and the subscription registry values. Private members are reached by
 * reflection: Field reads fields, Click presses menu items, and Run clicks and pumps messages
 * until the run has finished.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DraraNia.Controls;
using JaldaRel.Client.Controls;
using JaldaRel.Client.Synchronization;
using JaldaRel.Configuration;
using JaldaRel.Subscriptions;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Xunit;

namespace DraraNia.Tests.Jobs
{
	// The synchronisation jobs of the main window, each started by its own menu item, on the sample configuration
	// (installed where FTSettings reads it), a fresh Outlook store and MariaDB. The test's contacts carry its own
	// company name; the dialogs the jobs open (no licence, confirmations) are answered as a user would.
	[Collection("Settings")]
	public class JobsTests : IDisposable
	{
		/// <summary>
		/// Used as the contacts' company name and as the tasks' subject; Dispose deletes server
		/// rows by these columns.
		/// </summary>
		private readonly string tag = Guid.NewGuid().ToString("N");
		private readonly string store = Path.Combine(Path.GetTempPath(), "DraraNiaStore" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Configuration folders copied in; Dispose deletes only those missing in existed.
		/// </summary>
		private readonly string[] installed = { "Subscriptions", "Mappings", "CdoConstants", "DataSchemas" };
		/// <summary>
		/// Read in the field initialiser, before the constructor creates anything, so Dispose
		/// removes the data folder only when this test created it.
		/// </summary>
		private readonly bool dataFolderExisted = Directory.Exists(FTSettings.AppDataFolder);
		private readonly string[] existed;
		/// <summary>
		/// A Windows Forms timer ticks on the UI thread, so Answer runs only while Wait or Pump is
		/// processing messages.
		/// </summary>
		private readonly Timer answer = new Timer { Interval = 100 };
		/// <summary>
		/// Every dialog seen, as "TypeName:Text", for assertions and for the Diag message.
		/// </summary>
		private readonly System.Collections.Generic.List<string> dialogs = new System.Collections.Generic.List<string>();
		private readonly SyncMainForm form;
		private readonly FTFolderListView folderList;
		private DialogResult licenceAnswer = DialogResult.OK;
		private DialogResult confirmation = DialogResult.Yes;

		// The licence check reads the entry assembly's version, which the program has and the test host lacks: an empty
		// program (same company and product, so the settings' folders stay) is run once to be the entry assembly.
		static JobsTests()
		{
			// If the host already has an entry assembly there is nothing to do, and the static
			// constructor runs only once per test run.
			if (System.Reflection.Assembly.GetEntryAssembly() != null)
				return;
			string dir = Path.Combine(Path.GetTempPath(), "DraraNiaEntry" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var name = new System.Reflection.AssemblyName("DraraNiaTestEntry");
			// A saved assembly with a single empty static Main, written to a temporary directory.
			var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, System.Reflection.Emit.AssemblyBuilderAccess.Save, dir);
			builder.SetCustomAttribute(new System.Reflection.Emit.CustomAttributeBuilder(typeof(System.Reflection.AssemblyCompanyAttribute).GetConstructors()[0], new object[] { "Mono development team" }));
			builder.SetCustomAttribute(new System.Reflection.Emit.CustomAttributeBuilder(typeof(System.Reflection.AssemblyProductAttribute).GetConstructors()[0], new object[] { "Mono Common Language Infrastructure" }));
			var type = builder.DefineDynamicModule(name.Name, name.Name + ".exe").DefineType("Entry");
			var main = type.DefineMethod("Main", System.Reflection.MethodAttributes.Static | System.Reflection.MethodAttributes.Public, typeof(void), Type.EmptyTypes);
			main.GetILGenerator().Emit(System.Reflection.Emit.OpCodes.Ret);
			type.CreateType();
			builder.SetEntryPoint(main);
			builder.Save(name.Name + ".exe");
			// Running it through ExecuteAssembly in this AppDomain is what the check relies on for
			// GetEntryAssembly; the directory is deleted afterwards.
			AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(dir, name.Name + ".exe"));
			Directory.Delete(dir, true);
		}

		public JobsTests()
		{
			// Set before the form exists so that its Outlook session uses the temporary store.
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", store);
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "DraraNia")))
				dir = Path.GetDirectoryName(dir);
			// Taken before the copy so that Dispose leaves any folders that were already
			// installed.
			existed = installed.Where(name => Directory.Exists(Path.Combine(FTSettings.AppConfigurationFolder, name))).ToArray();
			foreach (string name in installed)
				foreach (string file in Directory.GetFiles(Path.Combine(dir, "DraraNia", "Configuration", name)))
				{
					Directory.CreateDirectory(Path.Combine(FTSettings.AppConfigurationFolder, name));
					// Existing files are overwritten, so every test starts from the shipped sample
					// configuration.
					File.Copy(file, Path.Combine(FTSettings.AppConfigurationFolder, name, Path.GetFileName(file)), true);
				}
			File.Delete(FTSettings.GetSubscriptionsPath("Remote.xml")); // the local sample alone (the remote one: WebServiceTests)
			answer.Tick += Answer;
			answer.Start();
			form = new SyncMainForm();
			form.Show();
			folderList = Field<FTFolderListView>("folderList");
			// Each test starts with the agent idle.
			Wait(() => !Agent.IsBusy);
		}

		public void Dispose()
		{
			// The form is disposed first, before the rows, store and folders it used are removed.
			form.Dispose();
			answer.Dispose();
			foreach (string table in new[] { "Contacts", "Tasks" })
				foreach (object id in Sql("SELECT ID FROM " + table + " WHERE " + (table == "Contacts" ? "CompanyName" : "Subject") + " = @p0", tag))
				{
					Sql("DELETE FROM " + table + " WHERE ID = @p0", id);
					Sql("DELETE FROM " + table + "_Tombstone WHERE ID = @p0", id);
				}
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", null);
			Directory.Delete(store, true);
			foreach (string name in installed.Except(existed))
				Directory.Delete(Path.Combine(FTSettings.AppConfigurationFolder, name), true);
			if (!dataFolderExisted)
				Directory.Delete(FTSettings.AppDataFolder, true);
			// CreateSubKey opens the key or creates it, and DeleteValue with false doesn't throw
			// when a value is missing.
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(FTSettings.AppRegistryPath + "\\Subscriptions"))
				foreach (string name in new[] { "Sample", "Remote" })
					key.DeleteValue(name, false);
		}

		// the user's answers: OK or Cancel to FormNoLicense, Yes or No to a confirmation, the server database's user to a login
		private void Answer(object sender, EventArgs e)
		{
			// The modal forms are copied to an array first, because clicking a button closes the
			// dialog and changes OpenForms.
			foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
			{
				dialogs.Add(dialog.GetType().Name + ":" + dialog.Text);
				// Every list-view item in the dialog is checked before it is answered.
				foreach (ListView list in Descendants(dialog).OfType<ListView>())
					foreach (ListViewItem item in list.Items)
						item.Checked = true;
				if (dialog is Login)
				{
					((Login)dialog).UserName = "DraraNia";
					Descendants(dialog).Single(c => c.Name == "textBoxPassword").Text = "DraraNia";
				}
				// FormNoLicense gets licenceAnswer, FormPrivacyFolders and Login get OK, and any
				// other dialog gets confirmation.
				DialogResult result = dialog.GetType().Name == "FormNoLicense" ? licenceAnswer : dialog is FormPrivacyFolders || dialog is Login ? DialogResult.OK : confirmation;
				// Clicks the button whose DialogResult matches or whose text, without the
				// ampersand, equals the result's name; if none matches, the first button.
				Button[] buttons = Descendants(dialog).OfType<Button>().ToArray();
				(buttons.FirstOrDefault(b => b.DialogResult == result || b.Text.Replace("&", "") == result.ToString()) ?? buttons.First()).PerformClick();
			}
		}

		private static string Text(string name)
		{
			// Reads the program's own resource strings, so the status assertions follow its text.
			return new System.Resources.ResourceManager("DraraNia.Properties.Resources", typeof(SyncMainForm).Assembly).GetString(name);
		}

		private T Field<T>(string name)
		{
			// Reads a private instance field of the form; an unknown name makes GetField return
			// null, and the call then throws.
			return (T)typeof(SyncMainForm).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form);
		}

		private FTSyncAgent Agent
		{
			get { return Field<FTSyncAgent>("syncAgent"); }
		}

		private void Click(string menuItem)
		{
			Field<ToolStripItem>(menuItem).PerformClick();
		}

		private void Wait(Func<bool> done, int seconds = 60)
		{
			// Polls every 20 ms while pumping messages until the condition holds or the time runs
			// out, then asserts it with Diag as the message.
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!done() && DateTime.Now < end)
				Pump(20);
			Assert.True(done(), "timed out: " + Diag());
		}

		private static void Pump(int milliseconds)
		{
			// Calls DoEvents every 10 ms; the form's events, the agent's completion and the Answer
			// timer only progress while this loop runs.
			for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; System.Threading.Thread.Sleep(10))
				Application.DoEvents();
		}

		// a run started by a menu item, to its end
		private void Run(string menuItem)
		{
			// null: a run started just before
			int runs = 0;
			System.ComponentModel.RunWorkerCompletedEventHandler completed = (s, e) => runs++;
			Agent.RunWorkerCompleted += completed;
			if (menuItem != null)
				Click(menuItem);
			// First waits for at least one completion with the agent idle; the second wait pumps
			// 500 ms before each check, so a run the form starts right after a completion, such as
			// a resynchronisation queued behind a stop, is waited for as well.
			Wait(() => runs > 0 && !Agent.IsBusy);
			Wait(() => { Pump(500); return !Agent.IsBusy; });
			Agent.RunWorkerCompleted -= completed;
		}

		private string Diag()
		{
			// Dialogs seen, the agent's state and exception, each folder's status and tooltip, and
			// the status bar text, joined for timeout and failure messages.
			return string.Join(";", dialogs) + " | " + Agent.FTSyncState + " " + Agent.FTException + " | " + string.Join(",", folderList.Items.Cast<FTListViewItem>().Select(i => i.Text + "=" + Status(i.Text) + "/" + i.ToolTipText)) + " | " + Field<ToolStripStatusLabel>("statusText").Text;
		}

		private string Status(string folder)
		{
			FTListViewItem item = folderList.Items.Cast<FTListViewItem>().Single(i => i.Text == folder);
			// The status is the second column; an item without one gives an empty string.
			return item.SubItems.Count > 1 ? item.SubItems[1].Text : "";
		}

		private string NewContact(string firstName, DateTime? modified = null)
		{
			string entryID = Guid.NewGuid().ToString("N").ToUpper();
			// The contacts folder is the store directory whose .folder.xml mentions IPF.Contact.
			string folder = Directory.GetDirectories(Path.Combine(store, "Personal Folders")).First(d => File.ReadAllText(Path.Combine(d, ".folder.xml")).Contains("IPF.Contact"));
			File.WriteAllText(Path.Combine(folder, entryID + ".xml"),
				"<item><property name=\"MessageClass\">IPM.Contact</property><property name=\"FirstName\">" + firstName + "</property>"
				+ "<property name=\"CompanyName\">" + tag + "</property>"
				+ "<property name=\"LastModificationTime\" type=\"DateTime\">" + (modified ?? DateTime.UtcNow.AddHours(-1)).ToString("o") + "</property></item>");
			return entryID;
		}

		// the contact's first name changed in Outlook at the given time
		private void EditContact(string firstName, string newFirstName, DateTime modified)
		{
			// Single requires exactly one tagged file with that first name.
			string file = Directory.GetFiles(ContactsDir, "*.xml").Single(f => File.ReadAllText(f).Contains(tag) && File.ReadAllText(f).Contains(firstName));
			System.Xml.Linq.XElement item = System.Xml.Linq.XElement.Load(file);
			Func<string, System.Xml.Linq.XElement> property = name => item.Elements("property").Single(p => (string)p.Attribute("name") == name);
			property("FirstName").Value = newFirstName;
			property("LastModificationTime").Value = modified.ToString("o");
			item.Save(file);
		}

		private FTSubscription LoadedAgain()
		{
			// Reloads through the form's own LoadSubscriptions, so the Enabled flags checked
			// afterwards are what was stored, not the objects in memory.
			return ((FTSubscriptions)typeof(SyncMainForm).GetMethod("LoadSubscriptions", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { null }))["Sample"];
		}

		private string ServerFirstNames()
		{
			return string.Join(",", Sql("SELECT FirstName FROM Contacts WHERE CompanyName = @p0 ORDER BY FirstName", tag));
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

		private static System.Collections.Generic.IEnumerable<Control> Descendants(Control control)
		{
			// Yields every control below the given one, each parent before its children.
			foreach (Control child in control.Controls)
			{
				yield return child;
				foreach (Control descendant in Descendants(child))
					yield return descendant;
			}
		}

		private string ContactsDir
		{
			get { return Directory.GetDirectories(Path.Combine(store, "Personal Folders")).First(d => File.ReadAllText(Path.Combine(d, ".folder.xml")).Contains("IPF.Contact")); }
		}

		private bool InOutlook(string firstName)
		{
			return Directory.GetFiles(ContactsDir, "*.xml").Any(f => File.ReadAllText(f).Contains(tag) && File.ReadAllText(f).Contains(firstName));
		}

		private ListViewItem Focus(string folder)
		{
			ListViewItem item = folderList.Items.Cast<ListViewItem>().Single(i => i.Text == folder);
			// Menu commands for a single folder act on the focused item.
			folderList.FocusedItem = item;
			return item;
		}

		// the first entry of a drop-down menu filled as it opens
		private void ClickFirst(string menu)
		{
			ToolStripMenuItem item = Field<ToolStripMenuItem>(menu);
			// The drop-down is filled only as it opens, so the DropDownOpening handler is taken
			// from the item's private Events list and called directly; its first entry must be the
			// Sample subscription, which is then clicked.
			System.ComponentModel.EventHandlerList events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component).GetProperty("Events", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(item);
			((EventHandler)events[typeof(ToolStripDropDownItem).GetField("DropDownOpeningEvent", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null)])(item, EventArgs.Empty);
			Assert.Equal("Sample", ((FTSubscription)item.DropDownItems[0].Tag).Name);
			item.DropDownItems[0].PerformClick();
		}

		// a server row older than the folder's last download: only a full resynchronisation fetches it
		private void OldServerContact(string firstName)
		{
			// Both anchors are set to a fixed past date.
			Sql("INSERT INTO Contacts (FirstName, CompanyName, AnchorCreated, AnchorUpdated) VALUES (@p0, @p1, '2000-01-01', '2000-01-01')", firstName, tag);
		}

		[Fact]
		public void SynchronizeAllSendsNewContactsToServer()
		{
			// The first run initialises both folders, so the second uploads only the new contact.
			Run("mnuSynchronizeAllGroups");
			NewContact("Anna");
			Run("mnuSynchronizeAllGroups");
			Assert.True("Anna" == ServerFirstNames(), Diag());
			// The no-licence dialog appeared and was answered with OK.
			Assert.Contains("FormNoLicense:", string.Join(";", dialogs));
			Assert.Equal(Text("progressSynchronized"), Status("Contacts"));
			Assert.Equal(Text("progressSynchronized"), Status("Tasks"));
			// an edit older than a new item goes up with it
			EditContact("Anna", "Anne", DateTime.UtcNow);
			// The new item's time is three seconds after the edit's.
			NewContact("Bert", DateTime.UtcNow.AddSeconds(3));
			Run("mnuSynchronizeAllGroups");
			Assert.True("Anne,Bert" == ServerFirstNames(), Diag());
		}
	
		[Fact]
		public void SynchronizeGroupFromTheTrayMenu()
		{
			Run("mnuSynchronizeAll");
			NewContact("Anna");
			ClickFirst("mnuSynchronizeNow");
			// Waits for the run that the tray menu entry started.
			Run(null);
			Assert.Equal("Anna", ServerFirstNames());
		}

		[Fact]
		public void SynchronizeThisFolderLeavesTheOthers()
		{
			Run("mnuSynchronizeAllGroups");
			// Statuses are cleared so that an empty Tasks status shows the folder was not run.
			folderList.ClearStatuses();
			NewContact("Anna");
			Focus("Contacts");
			Run("mnuSynchronizeFolderNow");
			Assert.Equal("Anna", ServerFirstNames());
			Assert.Equal("", Status("Tasks"));
		}

		[Fact]
		public void ReSynchronizeThisFolderWhileBusyRunsAfterTheStop()
		{
			Run("mnuSynchronizeAllGroups");
			OldServerContact("Olga");
			// An ordinary run leaves the old row on the server.
			Run("mnuSynchronizeAllGroups");
			Assert.False(InOutlook("Olga"));
			Focus("Contacts");
			// Starts a full run without waiting, so the resynchronisation is asked for while the
			// agent is busy; the message box this raises is answered with confirmation.
			Click("mnuSynchronizeAllGroups");
			Run("mnuResynchronizeFolderNow");
			Wait(() => InOutlook("Olga"));
			Assert.Contains("MessageBoxForm", string.Join(";", dialogs));
		}

		[Fact]
		public void ReSynchronizeGroupFetchesEverything()
		{
			Run("mnuSynchronizeAllGroups");
			OldServerContact("Olga");
			ClickFirst("mnuReSynchronizeGroup");
			Run(null);
			Assert.True(InOutlook("Olga"));
		}

		[Fact]
		public void StopEndsTheRunAsStopped()
		{
			Run("mnuSynchronizeAllGroups");
			NewContact("Anna");
			// Starts a run without waiting; the stop item is then clicked through Run, which waits
			// for the run to end.
			Click("mnuSynchronizeAll");
			Run("mnuStopSynchronization2");
			Assert.Equal(FTSyncState.Stopped, Agent.FTSyncState);
			Assert.Equal(Text("progressSynchronizationStopped"), Field<ToolStripStatusLabel>("statusText").Text);
			Assert.Equal("", ServerFirstNames());
		}

		[Fact]
		public void WorkOfflineFollowsSettingsAndAgent()
		{
			bool offline = FTSettings.Offline;
			// Both offline items toggle the same setting, and each item's Checked state follows
			// it.
			Click("mnuWorkOffline1");
			Assert.Equal(!offline, FTSettings.Offline);
			Assert.Equal(!offline, Agent.Offline);
			Assert.Equal(!offline, Field<ToolStripMenuItem>("mnuWorkOffline").Checked);
			Click("mnuWorkOffline");
			Assert.Equal(offline, FTSettings.Offline);
			Assert.Equal(offline, Field<ToolStripMenuItem>("mnuWorkOffline1").Checked);
		}

		[Fact]
		public void SchedulerStartsAgainAfterARunWhileOnline()
		{
			Func<bool> scheduling = () =>
			{
				// Reads whether the agent's private scheduler timer is enabled.
				object scheduler = typeof(FTSyncAgent).GetField("scheduler", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Agent);
				return ((System.Timers.Timer)scheduler.GetType().GetField("timer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(scheduler)).Enabled;
			};
			// The test starts offline, where a run leaves the scheduler off; it then goes online,
			// where a run restarts it, and ends offline again.
			if (!FTSettings.Offline)
				Click("mnuWorkOffline");
			Run("mnuSynchronizeAllGroups");
			Assert.False(scheduling());
			Click("mnuWorkOffline");
			Run("mnuSynchronizeAllGroups");
			Assert.True(scheduling());
			Click("mnuWorkOffline");
		}

		[Fact]
		public void DisabledFolderIsGreyedAndSkipped()
		{
			Focus("Contacts");
			// Disabling greys the folder and is stored, as LoadedAgain shows; a run then uploads
			// nothing and synchronises only Tasks.
			Click("mnuEnableDisableFolder");
			Assert.Equal(System.Drawing.Color.Gray, Focus("Contacts").ForeColor);
			Assert.False(LoadedAgain().SubItems.Single(item => item.Name == "Contacts").Enabled);
			NewContact("Anna");
			Run("mnuSynchronizeAllGroups");
			Assert.Equal("", ServerFirstNames());
			Assert.Equal(Text("progressSynchronized"), Status("Tasks"));
		}

		[Fact]
		public void DisabledGroupIsGreyedAndSkipped()
		{
			Run("mnuSynchronizeAllGroups");
			folderList.ClearStatuses();
			// Disabling the group greys all its folders; after the run both statuses stay empty
			// and the tagged task never reaches Outlook.
			ClickFirst("mnuEnableDisableGroup");
			Assert.Equal(System.Drawing.Color.Gray, Focus("Tasks").ForeColor);
			Assert.False(LoadedAgain().Enabled);
			System.Threading.Thread.Sleep(1100); // the server's anchors are whole seconds
			Sql("INSERT INTO Tasks (Subject) VALUES (@p0)", tag);
			Run("mnuSynchronizeAllGroups");
			Assert.Equal("", Status("Contacts"));
			Assert.Equal("", Status("Tasks"));
			string tasks = Directory.GetDirectories(Path.Combine(store, "Personal Folders")).First(d => File.ReadAllText(Path.Combine(d, ".folder.xml")).Contains("IPF.Task"));
			Assert.DoesNotContain(Directory.GetFiles(tasks, "*.xml"), f => File.ReadAllText(f).Contains(tag));
		}

		[Fact]
		public void ProgressShowsInListStatusBarAndTray()
		{
			Run("mnuSynchronizeAllGroups");
			NewContact("Anna");
			string seen = null;
			// Keeps only the first progress snapshot: the tray text must contain "%", the status
			// bar must have text, the tray animation must be running and the Contacts status must
			// not be empty; after the run the animation is off.
			Field<FTOutlookSyncProvider>("localProvider").ChangeTrackingProgress += (s, e) => seen = seen ?? Field<NotifyIcon>("trayIcon").Text + "|" + Field<ToolStripStatusLabel>("statusText").Text + "|" + Field<Timer>("timer_TrayAnimation").Enabled + "|" + Status("Contacts");
			Run("btnSync");
			Assert.Matches(@"%.*\|.+\|True\|.+", seen);
			Assert.False(Field<Timer>("timer_TrayAnimation").Enabled);
			// a progress at an applying stage without a group's counts is passed over
			typeof(SyncMainForm).GetMethod("SyncAgent_SessionProgress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { Agent,
				new Microsoft.Synchronization.SessionProgressEventArgs(Microsoft.Synchronization.SyncStage.ApplyingInserts, 100, new Microsoft.Synchronization.SyncBatchProgress(null, 1)) });
		}

		[Fact]
		public void FailedRunShowsBalloonAndItsError()
		{
			Run("mnuSynchronizeAllGroups");
			Focus("Tasks");
			((FTSubscriptionItem)((FTListViewItem)folderList.FocusedItem).ItemDataEx).TableName = "NoSuchTable";
			// The focused item's table name was set to a missing table, so the run has to fail and
			// show the failure balloon.
			Run("mnuSynchronizeFolderNow");
			Assert.Equal(FTSyncState.Failed, Agent.FTSyncState);
			Assert.Equal(Text("txtBalloonTitleSyncFailed"), Field<NotifyIcon>("trayIcon").BalloonTipTitle);
			dialogs.Clear();
			// Calling the balloon's click handler directly must open a message box with the error.
			typeof(SyncMainForm).GetMethod("trayIcon_BalloonTipClicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
			Assert.Contains("MessageBoxForm", string.Join(";", dialogs));
		}

		[Fact]
		public void NoLicenceCancelRefusesTheFolderAndScheduledRunsAreRefused()
		{
			// Cancel to the no-licence dialog refuses the folder.
			licenceAnswer = DialogResult.Cancel;
			NewContact("Anna");
			FTSubscriptionItem contacts = (FTSubscriptionItem)((FTListViewItem)Focus("Contacts")).ItemDataEx;
			contacts.Authentication = FTAuthenticationMode.Custom; // the user logs in first, the server's user id goes with the run
			Run("mnuSynchronizeFolderNow");
			Assert.Equal("", ServerFirstNames());
			Assert.Contains("FormNoLicense", string.Join(";", dialogs));
			Assert.Contains("Login", string.Join(";", dialogs));
			// After the refusal the item's UserID is 0.
			Assert.Equal((object)0, contacts.UserID);
			contacts.Authentication = FTAuthenticationMode.None;
			dialogs.Clear();
			// A scheduled run of the same folder must upload nothing and show no dialog at all.
			FTSyncParameters scheduled = new FTSyncParameters(1, FTSyncOption.Scheduled);
			scheduled.SubscriptionItem = (FTSubscriptionItem)((FTListViewItem)folderList.FocusedItem).ItemDataEx;
			int runs = 0;
			Agent.RunWorkerCompleted += (s, e) => runs++;
			Agent.StartSynchronization(scheduled);
			Wait(() => runs > 0 && !Agent.IsBusy);
			Assert.Equal("", ServerFirstNames());
			Assert.Empty(dialogs);
		}

		[Fact]
		public void MarkFolderAsSynchronized()
		{
			Focus("Contacts");
			Click("mnuMarkFolderAsSynchronized");
			Assert.Equal(Text("progressSynchronized"), Status("Contacts"));
			// The SQL CE connection is opened if needed, and the Contacts row in FT_SyncTables
			// must have SyncInitialized set.
			var connection = (System.Data.SqlServerCe.SqlCeConnection)Field<FTOutlookSyncProvider>("localProvider").Connection;
			if (connection.State != System.Data.ConnectionState.Open)
				connection.Open();
			using (var command = new System.Data.SqlServerCe.SqlCeCommand("SELECT [SyncInitialized] FROM [FT_SyncTables] WHERE [TableName] = 'Contacts'", connection))
				Assert.True(Convert.ToBoolean(command.ExecuteScalar()));
		}

		[Fact]
		public void ShowUpdatedItemsAsUnreadIsChosenPerFolder()
		{
			Field<FTOutlookSyncProvider>("localProvider").SetShowUpdatedItemsAsUnread("Contacts", false); // as a test before may have left it
			Run("mnuSynchronizeAllGroups");
			System.Threading.Thread.Sleep(1100); // the server's anchors are whole seconds
			Sql("INSERT INTO Contacts (FirstName, CompanyName) VALUES ('Olga', @p0)", tag);
			Run("mnuSynchronizeAllGroups");
			Focus("Contacts");
			// Switched on only after the first row was downloaded, so only the second downloaded
			// row has to come in as unread.
			Click("mnuShowUpdatedItemsInFolderAsUnread");
			System.Threading.Thread.Sleep(1100);
			Sql("INSERT INTO Contacts (FirstName, CompanyName) VALUES ('Anna', @p0)", tag);
			Run("mnuSynchronizeAllGroups");
			Assert.False(UnRead("Olga"));
			Assert.True(UnRead("Anna"));
			// The context menu's Opening handler sets Checked from the stored per-folder setting.
			typeof(SyncMainForm).GetMethod("mnuFolderList_Opening", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { null, new System.ComponentModel.CancelEventArgs() });
			Assert.True(Field<ToolStripMenuItem>("mnuShowUpdatedItemsInFolderAsUnread").Checked);
		}

		private bool UnRead(string firstName)
		{
			string file = Directory.GetFiles(ContactsDir, "*.xml").Single(f => File.ReadAllText(f).Contains(tag) && File.ReadAllText(f).Contains(firstName));
			// An item counts as unread when bit value 1 of MessageFlags is clear.
			return (int.Parse(System.Xml.Linq.XElement.Load(file).Elements("property").Single(p => (string)p.Attribute("name") == "MessageFlags").Value) & 1) == 0;
		}

		// the desktop's file manager, which the Outlook stand-in starts, is replaced by a script that writes down the folder
		[Fact]
		public void OpenThisFolderInOutlookShowsItsFolder()
		{
			Run("mnuSynchronizeAllGroups");
			string bin = store + "Bin", opened = Path.Combine(bin, "opened"), path = Environment.GetEnvironmentVariable("PATH");
			Directory.CreateDirectory(bin);
			// The script writes the argument to a .tmp file and then moves it, so Wait sees the
			// file only once it is complete.
			File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"" + opened + ".tmp\" && mv \"" + opened + ".tmp\" \"" + opened + "\"\n");
			System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"").WaitForExit();
			// The script folder goes first on PATH, joined with ':', so it is found before any
			// other xdg-open.
			Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
			try
			{
				Focus("Contacts");
				Click("mnuOpenFolderInOutlook");
				Wait(() => File.Exists(opened));
				Assert.Equal(ContactsDir, File.ReadAllText(opened).Trim());
			}
			finally
			{
				// PATH is restored and the script folder deleted even when the assertions fail.
				Environment.SetEnvironmentVariable("PATH", path);
				Directory.Delete(bin, true);
			}
		}
	}
}
