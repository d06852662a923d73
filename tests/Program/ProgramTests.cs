/*
 * Starts the main window on the sample configuration, which is copied into the folder FTSettings
 * reads, with a fresh Outlook store selected through DRARANIA_OUTLOOK_STORE. The constructor
 * records which configuration subfolders already existed. Dispose deletes only the subfolders it
 * created, deletes the app data folder if it was new, and removes the Sample and Remote
 * subscription registry values. A timer answers the privacy dialog that appears during start, so
 * the test can then read the folder list grouped by subscription.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DraraNia.Controls;
using JaldaRel.Configuration;
using Microsoft.Win32;
using Xunit;

namespace DraraNia.Tests.Program
{
	// The program's start on the sample configuration (installed where FTSettings reads it) and a fresh Outlook store.
	[Collection("Settings")]
	public class ProgramTests : IDisposable
	{
		private readonly string store = Path.Combine(Path.GetTempPath(), "DraraNiaStore" + Guid.NewGuid().ToString("N"));
		private readonly string[] installed = { "Subscriptions", "Mappings", "CdoConstants", "DataSchemas" };
		/// <summary>
		/// Field initializers run before the constructor, so this records the state before any
		/// configuration is copied.
		/// </summary>
		private readonly bool dataFolderExisted = Directory.Exists(FTSettings.AppDataFolder);
		private readonly string[] existed;

		public ProgramTests()
		{
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", store);
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "DraraNia")))
				dir = Path.GetDirectoryName(dir);
			// Recorded before copying, so Dispose can tell the folders this class created from
			// those that were already there.
			existed = installed.Where(name => Directory.Exists(Path.Combine(FTSettings.AppConfigurationFolder, name))).ToArray();
			foreach (string name in installed)
				foreach (string file in Directory.GetFiles(Path.Combine(dir, "DraraNia", "Configuration", name)))
				{
					Directory.CreateDirectory(Path.Combine(FTSettings.AppConfigurationFolder, name));
					// Overwriting replaces files left in place by an earlier run.
					File.Copy(file, Path.Combine(FTSettings.AppConfigurationFolder, name, Path.GetFileName(file)), true);
				}
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", null);
			Directory.Delete(store, true);
			// Folders that existed before are kept, including any sample files copied into them.
			foreach (string name in installed.Except(existed))
				Directory.Delete(Path.Combine(FTSettings.AppConfigurationFolder, name), true);
			if (!dataFolderExisted)
				Directory.Delete(FTSettings.AppDataFolder, true);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(FTSettings.AppRegistryPath + "\\Subscriptions"))
				foreach (string name in new[] { "Sample", "Remote" })
					key.DeleteValue(name, false);
		}

		[Fact]
		public void MainWindowListsTheSampleFoldersUnderTheirSubscription()
		{
			// The user accepts the sample subscription's agreement in the dialog the start shows.
			Timer answer = new Timer { Interval = 200 };
			// Each tick runs on the UI message loop while the start is in progress; ticks do
			// nothing until the dialog is open.
			answer.Tick += delegate
			{
				Form dialog = Application.OpenForms.OfType<FormPrivacyFolders>().FirstOrDefault();
				if (dialog == null)
					return;
				// Every listed folder is checked before accepting, so the agreement counts as
				// given for all of them.
				foreach (ListViewItem item in dialog.Controls.OfType<ListView>().Single().Items)
					item.Checked = true;
				((Button)dialog.AcceptButton).PerformClick();
			};
			answer.Start();
			using (SyncMainForm form = new SyncMainForm())
			{
				form.Show();
				// Stopped once Show returns, so the timer cannot act on a later dialog.
				answer.Stop();
				FTFolderListView folderList = Descendants(form).OfType<FTFolderListView>().Single();
				// Each entry becomes text:group and the list is sorted, so the order of the list
				// view does not matter.
				Assert.Equal(new[] { "Contacts:Sample", "Contacts\\Remote:Remote", "Tasks:Sample" },
					folderList.Items.Cast<ListViewItem>().Select(item => item.Text + ":" + item.Group.Name).OrderBy(s => s));
			}
		}

		/// <summary>
		/// Depth-first walk that yields each control before its children, so controls nested in
		/// panels are also found.
		/// </summary>
		private static System.Collections.Generic.IEnumerable<Control> Descendants(Control control)
		{
			foreach (Control child in control.Controls)
			{
				yield return child;
				foreach (Control descendant in Descendants(child))
					yield return descendant;
			}
		}
	}
}
