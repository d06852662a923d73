/*
 * Runs the main window's jobs against the sample configuration. The constructor copies the sample
 * folders into the application's configuration folder, marks the sample subscription as agreed in
 * the registry and starts a WinForms timer, and Dispose undoes those steps. Private menu items,
 * fields and handlers of SyncMainForm are reached through reflection. A menu click that opens a
 * modal dialog returns only when that dialog closes, so each test queues its answers with When
 * before the click, or before Open when the dialog appears at start. The timer drains that queue
 * from the message loop, one step per tick, once the step's form is visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraraNia.Controls;
using JaldaRel.Client.Synchronization;
using JaldaRel.Configuration;
using JaldaRel.Log;
using JaldaRel.Server.Authentication;
using Microsoft.Win32;
using Xunit;

namespace DraraNia.Tests.Jobs
{
	// The jobs of the main window, its menus and the tray, each driven through the form's own menu items
	// on the sample configuration; the dialogs they open are answered from here.
	[Collection("Settings")]
	public class WindowJobsTests : IDisposable
	{
		/// <summary>
		/// Per-user Run key where the start-with-Windows option writes its "DraraNia" value.
		/// </summary>
		const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
		/// <summary>
		/// Unique per test instance, so the package, its zip and the store folder never clash
		/// between tests. Dispose deletes it recursively.
		/// </summary>
		readonly string temp = Path.Combine(Path.GetTempPath(), "DraraNiaJobs" + Guid.NewGuid().ToString("N"));
		readonly string[] installed = { "Subscriptions", "Mappings", "CdoConstants", "DataSchemas" };
		/// <summary>
		/// Only the installed folders that were already there, so Dispose deletes just the ones
		/// this instance created.
		/// </summary>
		readonly string[] existed;
		/// <summary>
		/// Field initializers run before the constructor body, so this records the log folder's
		/// state before any form can write a log.
		/// </summary>
		readonly bool logExisted = Directory.Exists(FTSettings.AppLogFolder);
		/// <summary>
		/// A step returns false while its form is not yet open, and it is then retried on the next
		/// tick.
		/// </summary>
		readonly Queue<Func<bool>> steps = new Queue<Func<bool>>();
		/// <summary>
		/// A Forms timer ticks on the UI thread, and it keeps ticking while a modal dialog's own
		/// message loop runs inside PerformClick.
		/// </summary>
		readonly Timer answer = new Timer { Interval = 100 };
		readonly string sample;
		/// <summary>
		/// The most recently opened form. Tests that reopen dispose it first, and Dispose handles
		/// the last one.
		/// </summary>
		SyncMainForm form;

		public WindowJobsTests()
		{
			// The value lies inside temp, which Dispose deletes, and the variable is cleared there
			// too.
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", Path.Combine(temp, "store"));
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries to the first parent holding a DraraNia folder. At
			// the root GetDirectoryName returns null and Path.Combine throws, so construction
			// fails if no such folder exists.
			while (!Directory.Exists(Path.Combine(dir, "DraraNia")))
				dir = Path.GetDirectoryName(dir);
			sample = Path.Combine(dir, "DraraNia", "Configuration");
			// Computed before the copy below; after it, every name would appear to exist.
			existed = installed.Where(name => Directory.Exists(Path.Combine(FTSettings.AppConfigurationFolder, name))).ToArray();
			foreach (string name in installed)
				Copy(Path.Combine(sample, name), Path.Combine(FTSettings.AppConfigurationFolder, name));
			// File.Delete does not throw when the file is absent.
			File.Delete(FTSettings.GetSubscriptionsPath("Remote.xml")); // the local sample alone (the remote one: WebServiceTests)
			// With Sample agreed, Open shows no privacy dialog for it. Tests that want that dialog
			// add Second.xml or revoke Sample first.
			Agree("Sample", true);
			// Each tick runs the first waiting step once its dialog is there, and passes the notice of a new local database.
			answer.Tick += delegate
			{
				// Peek and Dequeue only on success, so steps run strictly in queue order and a
				// later step never fires before an earlier one's dialog.
				if (steps.Count > 0 && steps.Peek()())
					steps.Dequeue();
				// Only message boxes with an empty title are closed here, so an error box like the
				// one in the database test stays for its own step. ToArray copies the list before
				// any form closes and changes OpenForms.
				foreach (Form notice in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Text == "").ToArray())
					notice.BeginInvoke(new Action(notice.Close));
			};
			answer.Start();
		}

		public void Dispose()
		{
			// The timer goes first so no step fires against a form being disposed.
			answer.Dispose();
			if (form != null)
				form.Dispose();
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", null);
			Directory.Delete(temp, true);
			// These files are written by the package and re-login tests, and Delete ignores them
			// when absent.
			File.Delete(FTSettings.GetSubscriptionsPath("Second.xml"));
			foreach (string file in Directory.GetFiles(FTSettings.GetSubscriptionsPath(null), "UserCredentials_*.data"))
				File.Delete(file);
			foreach (string name in installed.Except(existed))
				Directory.Delete(Path.Combine(FTSettings.AppConfigurationFolder, name), true);
			if (!logExisted && Directory.Exists(FTSettings.AppLogFolder))
				Directory.Delete(FTSettings.AppLogFolder, true);
			// DeleteValue with false ignores a missing value, so both calls succeed whichever test
			// ran.
			Agree("Sample", false);
			Agree("Second", false);
		}

		/// <summary>
		/// Flat copy of top-level files only, overwriting files of the same name. Subfolders are
		/// not copied.
		/// </summary>
		static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
		}

		static void Agree(string subscription, bool agreed)
		{
			// CreateSubKey opens the key or creates it. An agreement is a value of 1 named after
			// the subscription.
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(FTSettings.AppRegistryPath + "\\Subscriptions"))
				if (agreed)
					key.SetValue(subscription, 1);
				else
					key.DeleteValue(subscription, false);
		}

		// A configuration package offering the sample's folders as a second subscription: the folder and its zip.
		string Package()
		{
			string package = Path.Combine(temp, "package");
			Copy(Path.Combine(sample, "Mappings"), Path.Combine(package, "Mappings"));
			Directory.CreateDirectory(Path.Combine(package, "Subscriptions"));
			// Only the exact text "<name>Sample</name>" is replaced, so Second.xml differs from
			// Sample.xml in its name alone.
			File.WriteAllText(Path.Combine(package, "Subscriptions", "Second.xml"),
				File.ReadAllText(Path.Combine(sample, "Subscriptions", "Sample.xml")).Replace("<name>Sample</name>", "<name>Second</name>"));
			// CreateFromDirectory throws if the zip exists, so Package is called at most once per
			// instance. Callers use the returned folder, or the folder plus ".zip".
			ZipFile.CreateFromDirectory(package, package + ".zip");
			return package;
		}

		SyncMainForm Open()
		{
			form = new SyncMainForm();
			// If a privacy dialog opens at start, this call blocks until a queued step answers it.
			form.Show();
			// DoEvents processes the messages queued by Show before the test reads the form.
			Application.DoEvents();
			return form;
		}

		static T Field<T>(object owner, string name)
		{
			// Instance non-public fields only. A wrong name makes GetField return null and the
			// call throw.
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		static void Call(object owner, string name, params object[] args)
		{
			owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(owner, args);
		}

		static T Control<T>(Form dialog, string name) where T : Control
		{
			// Searches nested controls too. Single throws unless exactly one control has the name.
			return (T)dialog.Controls.Find(name, true).Single();
		}

		ToolStripMenuItem Menu(string name)
		{
			return Field<ToolStripMenuItem>(form, name);
		}

		// Adds a step: once a visible form named formType is open and ready(form) holds, act(form) runs from its message loop.
		void When(string formType, Action<Form> act, Func<Form, bool> ready = null)
		{
			steps.Enqueue(delegate
			{
				// ready lets a step wait for a state rather than the mere window, such as a combo
				// box that enables once the server list is filled.
				Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == formType && f.Visible && (ready == null || ready(f)));
				if (dialog == null)
					return false;
				// BeginInvoke queues act on the dialog's thread instead of running it in the tick,
				// so a modal call inside act cannot block the timer handler.
				dialog.BeginInvoke(new Action(() => act(dialog)));
				return true;
			});
		}

		string[] Folders()
		{
			FTFolderListView folderList = Field<FTFolderListView>(form, "folderList");
			// Each row becomes "item:group", for example "Contacts:Sample". Sorting makes the
			// comparison independent of display order.
			return folderList.Items.Cast<ListViewItem>().Select(item => item.Text + ":" + item.Group.Name).OrderBy(s => s).ToArray();
		}

		static string[] Credentials(string itemName)
		{
			// Reads the file the re-login saves for a folder and decrypts it, returning user name
			// then password.
			FTCredentials credentials = new FTCredentials(FTSettings.GetSubscriptionsPath("UserCredentials_" + itemName + ".data"));
			using (FTAuthentication authentication = new FTAuthentication())
				authentication.Decrypt(credentials);
			return new[] { credentials.UserName, credentials.Password };
		}

		[Fact]
		public void TrayOpensAndCloseHidesAndExitEnds()
		{
			Open();
			Assert.True(form.Visible);
			// Close only hides the window: the form is neither visible nor disposed.
			form.Close();
			Application.DoEvents();
			Assert.False(form.Visible || form.IsDisposed);
			// The handler is called directly, with a null sender, as the tray icon's double click
			// would.
			Call(form, "trayIcon_DoubleClick", null, EventArgs.Empty);
			Assert.True(form.Visible);
			Menu("mnuClose").PerformClick();
			Assert.False(form.Visible);
			Menu("mnuOpenDraraNia").PerformClick();
			Assert.True(form.Visible);
			// Exit disposes the form, and it leaves the sync agent idle.
			Menu("mnuExit").PerformClick();
			Application.DoEvents();
			Assert.True(form.IsDisposed);
			Assert.False(Field<FTSyncAgent>(form, "syncAgent").IsBusy);
		}

		[Fact]
		public void StartWithWindowsSetsAndRemovesTheRunValue()
		{
			// Decides in finally whether to delete the whole Run key or only the test's value.
			bool runExisted = Registry.CurrentUser.OpenSubKey(RunKey) != null;
			try
			{
				Open();
				Assert.False(Menu("mnuStartWithWindows").Checked);
				Menu("mnuStartWithWindows").PerformClick();
				using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
					Assert.Equal("\"" + Application.ExecutablePath.ToLower() + "\" /AutoStart", run.GetValue("DraraNia"));
				form.Dispose();
				// The reopened form must read the checkmark back from the registry.
				Open();
				Assert.True(Menu("mnuStartWithWindows").Checked);
				Menu("mnuStartWithWindows").PerformClick();
				using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
					Assert.Null(run.GetValue("DraraNia"));
				Assert.False(Menu("mnuStartWithWindows").Checked);
			}
			finally
			{
				if (!runExisted)
					Registry.CurrentUser.DeleteSubKeyTree(RunKey, false);
				else
					using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
						run.DeleteValue("DraraNia", false);
			}
		}

		[Fact]
		public void LogOptionsDecideWhatTheLogGets()
		{
			// The level is saved in the configuration file, so finally restores it and saves
			// again.
			System.Diagnostics.TraceLevel level = FTSettings.TraceLevel;
			string token = Guid.NewGuid().ToString("N");
			try
			{
				Open();
				Menu("mnuNoLog").PerformClick();
				// Logged while logging is off, so it must not appear.
				FTLog.Error(token + " off");
				Menu("mnuLogErrors").PerformClick();
				FTLog.Error(token + " error");
				// Errors-only drops information lines, so this one must not appear.
				FTLog.Information(token + " hidden detail");
				Menu("mnuLogErrorsAndDetails").PerformClick();
				FTLog.Information(token + " detail");
				// Reset checks that the level was saved and that saving kept other keys such as
				// BugReportEmail.
				FTSettings.Reset(); // the choice and the rest of the configuration are read back from the saved file
				Assert.Equal("bugs@example.org", FTSettings.GetStringValue("BugReportEmail"));
				// The checkmarks are refreshed when the drop-down opens, so the handler is called
				// before reading them.
				Call(form, "mnuLogOptions_DropDownOpening", Menu("mnuLogOptions"), EventArgs.Empty);
				Assert.True(Menu("mnuLogErrorsAndDetails").Checked);
				Assert.False(Menu("mnuNoLog").Checked || Menu("mnuLogErrors").Checked);
			}
			finally
			{
				FTSettings.TraceLevel = level;
				FTSettings.Save();
			}
			string[] lines = Directory.GetFiles(FTSettings.AppLogFolder, "*.log").SelectMany(File.ReadAllLines).Where(l => l.Contains(token)).ToArray();
			// The first 20 characters of each line are dropped, leaving the level word and the
			// message. Only the two lines logged at an enabled level match.
			Assert.Equal(new[] { "Error " + token + " error", "Info " + token + " detail" }, lines.Select(l => l.Substring(20)));
		}

		[Fact]
		public void ShowFolderListHidesTheListAndSizesTheWindow()
		{
			Open();
			Panel panel = Field<Panel>(form, "panel1");
			System.Drawing.Size size = form.Size;
			int listHeight = panel.Height;
			Menu("mnuShowFolderList").PerformClick();
			Assert.False(panel.Visible);
			// The window shrinks by exactly the panel's height, and showing the list again
			// restores the original size.
			Assert.Equal(size.Height - listHeight, form.Height);
			Menu("mnuShowFolderList").PerformClick();
			Assert.True(panel.Visible);
			Assert.Equal(size, form.Size);
		}

		[Fact]
		public void SendErrorLogZipsTheLogFolder()
		{
			Directory.CreateDirectory(FTSettings.AppLogFolder);
			File.WriteAllText(Path.Combine(FTSettings.AppLogFolder, "jobs-test.log"), "logged line");
			// One second earlier allows for coarse file times, so the zip written by this click
			// counts as new.
			DateTime start = DateTime.Now.AddSeconds(-1);
			Open();
			Menu("mnuSendErrorLog").PerformClick();
			// The mail's subject needs the entry assembly's version, which a test's application domain has not:
			// the mail is seen in a run of the program (README); here the zip it attaches.
			string zipFile = Directory.GetDirectories(Path.GetTempPath()).Select(d => Path.Combine(d, "DraraNia_ErrorLog.zip"))
				.Single(f => File.Exists(f) && File.GetLastWriteTime(f) >= start);
			using (ZipArchive zip = ZipFile.OpenRead(zipFile))
			using (StreamReader reader = new StreamReader(zip.GetEntry("jobs-test.log").Open()))
				Assert.Equal("logged line", reader.ReadToEnd());
			// Removes the temp subfolder that holds the zip.
			Directory.Delete(Path.GetDirectoryName(zipFile), true);
		}

		[Fact]
		public void HelpMenuShowsAboutActivateAndTheCorporateAddresses()
		{
			Open();
			string clientId = null, activate = null;
			// Queued before the click because the About dialog is modal and the click returns only
			// after OK.
			When("SyncAbout", d => { clientId = Control<TextBox>(d, "textBoxClientID").Text; Control<Button>(d, "buttonOK").PerformClick(); });
			Menu("mnuAboutDraraNia").PerformClick();
			Assert.Equal(Field<FTOutlookSyncProvider>(form, "localProvider").ClientId.ToString(), clientId);
			When("FormActivate", d => { activate = d.Text; Control<Button>(d, "buttonCancel").PerformClick(); });
			Menu("mnuActivate").PerformClick();
			// A non-null title shows the activation dialog did open before Cancel closed it.
			Assert.NotNull(activate);
			// The addresses Corporate site and Corporate help hand to Process.Start (Mono 6.8 here does not pass an address
			// on to xdg-open, so the start itself is not seen).
			Assert.Equal("http://www.vendor.example/", Menu("mnuCorporateSite").Tag);
			Assert.Equal("http://www.vendor.example/documentation/DraraNia_CorporateHelp.pdf", Menu("mnuCorporateHelp").Tag);
		}

		[Fact]
		public void ReLoginRemembersTheCredentialsTheSynchronizationReads()
		{
			Open();
			Action<Form, string, string, string> login = (d, user, password, domain) =>
			{
				Control<TextBox>(d, "textBoxUserName").Text = user;
				Control<TextBox>(d, "textBoxPassword").Text = password;
				Control<TextBox>(d, "textBoxDomain").Text = domain;
				Control<CheckBox>(d, "checkBoxRememberMe").Checked = true;
				Control<Button>(d, "buttonOK").PerformClick();
			};
			// The folder: its context menu on the focused row.
			FTFolderListView folderList = Field<FTFolderListView>(form, "folderList");
			// The folder context menu acts on the focused row, so focus is set before the click.
			folderList.FocusedItem = folderList.Items.Cast<ListViewItem>().Single(item => item.Text == "Contacts");
			When("Login", d => login(d, "anna", "secret", ""));
			Field<ToolStripMenuItem>(form, "reLoginToolStripMenuItem").PerformClick();
			// An empty domain stores the bare user name.
			Assert.Equal(new[] { "anna", "secret" }, Credentials("Contacts"));
			// The group: one item per subscription in the Re-login menu.
			Call(form, "mnuReLogin_DropDownOpening", Menu("mnuReLogin"), EventArgs.Empty);
			When("Login", d => login(d, "bob", "pw", "corp"));
			Menu("mnuReLogin").DropDownItems.Cast<ToolStripItem>().Single(item => ((JaldaRel.Subscriptions.FTSubscription)item.Tag).Name == "Sample").PerformClick();
			Assert.Equal(new[] { "corp\\bob", "pw" }, Credentials("Contacts"));
			Assert.Equal(new[] { "corp\\bob", "pw" }, Credentials("Tasks"));
		}

		[Fact]
		public void AddSubscriptionsFromAPackageRefillsTheFolderList()
		{
			string package = Package();
			Open();
			string[] sampleFolders = { "Contacts:Sample", "Tasks:Sample" };
			// Refused: the package from an address; the list stays.
			When("FormNoConfig", d => { Control<TextBox>(d, "textBoxFile").Text = new Uri(package + ".zip").AbsoluteUri; Control<Button>(d, "buttonNext").PerformClick(); });
			When("FormPrivacyFolders", d => Control<Button>(d, "buttonCancel").PerformClick());
			Menu("mnuAddSubscriptions").PerformClick();
			// Both steps were consumed, so both dialogs did appear.
			Assert.Empty(steps);
			Assert.Equal(sampleFolders, Folders());
			// Accepted: the unpacked folder.
			When("FormNoConfig", d => { Control<TextBox>(d, "textBoxFile").Text = package; Control<Button>(d, "buttonNext").PerformClick(); });
			// Ticking the first row and accepting adds Second's folders to the list.
			When("FormPrivacyFolders", d => { d.Controls.OfType<ListView>().Single().Items[0].Checked = true; ((Button)d.AcceptButton).PerformClick(); });
			Menu("mnuAddSubscriptions").PerformClick();
			Assert.Equal(new[] { "Contacts:Second", "Tasks:Second" }.Concat(sampleFolders).OrderBy(s => s), Folders());
			Assert.True(File.Exists(FTSettings.GetSubscriptionsPath("Second.xml")));
		}

		[Fact]
		public void ConfigurationFromAnotherInstanceRefillsTheFolderList()
		{
			string package = Package();
			Open();
			When("FormPrivacyFolders", d => { d.Controls.OfType<ListView>().Single().Items[0].Checked = true; ((Button)d.AcceptButton).PerformClick(); });
			// The form published as the program publishes it; another instance reaches it as the program does, on a thread of its own.
			Type program = typeof(SyncMainForm).Assembly.GetType("DraraNia.Program");
			program.GetMethod("Publish", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { form });
			// HandOver runs on a pool thread, the way another process instance would call in.
			Task<object> handOver = Task.Run(() => program.GetMethod("HandOver", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { package + ".zip" }));
			// The UI thread keeps pumping so the form can handle the handover and the timer can
			// answer the privacy dialog. Blocking on Result here would leave both waiting.
			while (!handOver.IsCompleted)
				Application.DoEvents();
			Assert.True((bool)handOver.Result);
			Assert.Equal(new[] { "Contacts:Sample", "Contacts:Second", "Tasks:Sample", "Tasks:Second" }, Folders());
		}

		[Fact]
		public void SubscriptionSettingsListTheInstalledSubscriptionsAsAgreed()
		{
			// Installed before Open, and its privacy dialog at start is cancelled, so Second is
			// installed but not agreed.
			File.Copy(Path.Combine(Package(), "Subscriptions", "Second.xml"), FTSettings.GetSubscriptionsPath("Second.xml"));
			When("FormPrivacyFolders", d => Control<Button>(d, "buttonCancel").PerformClick());
			Open();
			string[] offered = null;
			// Each row ticked as agreed; after OK with the ticks turned round, the list follows.
			When("FormPrivacyFolders", d =>
			{
				ListViewItem[] rows = d.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().ToArray();
				// Each row becomes "name:folders:checked", for example "Sample:Contacts,
				// Tasks:True".
				offered = rows.Select(i => Name(i) + ":" + i.SubItems[1].Text + ":" + i.Checked).ToArray();
				foreach (ListViewItem row in rows)
					row.Checked = !row.Checked;
				((Button)d.AcceptButton).PerformClick();
			});
			Menu("mnuSubscriptionSettings").PerformClick();
			// Sample, agreed in the constructor, is ticked; Second, cancelled at start, is not.
			Assert.Equal(new[] { "Sample:Contacts, Tasks:True", "Second:Contacts, Tasks:False" }, offered.OrderBy(o => o));
			// With the ticks reversed, only Second's folders remain.
			Assert.Equal(new[] { "Contacts:Second", "Tasks:Second" }, Folders());
		}

		static string Name(ListViewItem row)
		{
			return ((JaldaRel.Subscriptions.FTSubscription)row.Tag).Name;
		}

		[Fact]
		public void StartShowsOnlyTheSubscriptionsNotAgreedToAndLeavesRefusedOnesOut()
		{
			File.Copy(Path.Combine(Package(), "Subscriptions", "Second.xml"), FTSettings.GetSubscriptionsPath("Second.xml"));
			// With Sample revoked, both subscriptions are offered at start.
			Agree("Sample", false);
			string[] offered = null;
			// Partly ticked: the unticked one is left out.
			When("FormPrivacyFolders", d =>
			{
				ListViewItem[] rows = d.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().ToArray();
				offered = rows.Select(Name).ToArray();
				rows.Single(i => Name(i) == "Sample").Checked = true;
				((Button)d.AcceptButton).PerformClick();
			});
			Open();
			Assert.Equal(new[] { "Sample", "Second" }, offered.OrderBy(o => o));
			Assert.Equal(new[] { "Contacts:Sample", "Tasks:Sample" }, Folders());
			// The next start offers only the one not agreed to; refused, it stays out.
			form.Dispose();
			When("FormPrivacyFolders", d => { offered = d.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(Name).ToArray(); Control<Button>(d, "buttonCancel").PerformClick(); });
			Open();
			// Sample was agreed at the previous start, so only Second is offered; cancelled, it
			// stays out.
			Assert.Equal(new[] { "Second" }, offered);
			Assert.Equal(new[] { "Contacts:Sample", "Tasks:Sample" }, Folders());
		}

		[Fact]
		public void ConfigurationDatabaseListsServersTestsTheConnectionAndGoesBack()
		{
			Open();
			string[] servers = null;
			string error = null;
			When("FormNoConfig", d => { Control<RadioButton>(d, "radioButtonDatabase").Checked = true; Control<Button>(d, "buttonNext").PerformClick(); });
			// The first appearance of the database page selects the second server entry.
			When("FormNoConfigDB", d => Control<ComboBox>(d, "comboBoxIP").SelectedIndex = 1);
			When("FormNoConfigDB", d =>
			{
				servers = Control<ComboBox>(d, "comboBoxIP").Items.Cast<object>().Select(o => o.ToString()).ToArray();
				// Port 9 on loopback is the address used for the connection test, which ends in
				// the error box below.
				Control<ComboBox>(d, "comboBoxIP").Text = "127.0.0.1,9";
				Control<Button>(d, "buttonTest").PerformClick();
			}, d => Control<ComboBox>(d, "comboBoxIP").Enabled);
			// This box has a title, so the tick's closer of untitled notices leaves it to this
			// step.
			When("MessageBoxForm", d => { error = d.Text; d.Close(); });
			// Waits until Back is enabled again after the test.
			When("FormNoConfigDB", d => Control<Button>(d, "buttonBack").PerformClick(), d => Control<Button>(d, "buttonBack").Enabled);
			When("FormNoConfig", d => Control<Button>(d, "buttonCancel").PerformClick());
			Menu("mnuAddSubscriptions").PerformClick();
			// Every queued step ran, so each dialog in the chain appeared.
			Assert.Empty(steps);
			Assert.Contains("(local)", servers);
			Assert.Equal("DraraNia – Error", error);
			Assert.Equal(new[] { "Contacts:Sample", "Tasks:Sample" }, Folders());
		}
	}
}
