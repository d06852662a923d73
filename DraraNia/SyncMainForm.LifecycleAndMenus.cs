/*
 * The constructor of the main window and the handlers the designer wires with their helpers: the
 * form's lifecycle handlers (the start in the order the code needs:
 * configuration, local provider, local database check, sync agent and its events), the tray
 * animation, activation and exit, and the menu handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlServerCe;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using JaldaRel.Client.Controls;
using JaldaRel.Client.Synchronization;
using JaldaRel.Configuration;
using JaldaRel.Log;
using JaldaRel.Subscriptions;
using Redemption;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace DraraNia
{
    public partial class SyncMainForm
    {
        /// <summary>
        /// Key under HKCU holding the programs started with Windows.
        /// </summary>
        private const string autoRunRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The window's own title, kept for the tray text and the progress in the title.
        /// </summary>
        private string thisText;
        /// <summary>
        /// Last folder id given out by FillFolderList.
        /// </summary>
        private int folderID;
        private int trayAnimationFrame;

        public SyncMainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs once before the window first appears, and the order matters: the settings come
        /// first, then the local provider and its database check. The agent is built only after
        /// that because it takes the subscriptions and the provider, and all event handlers are
        /// attached here, before Form_Shown can start the first run.
        /// </summary>
        private void Form_Load(object sender, EventArgs e)
        {
            thisText = Text;
            // The folder list's small icons come from the designer's image list, so rows and
            // groups can show its images.
            folderList.SmallImageList = tsSmallIcons1.ImageList;

            LoadConfiguration();

            // CreateDirectory does nothing when the folder already exists, so this is harmless on
            // every start after the first.
            Directory.CreateDirectory(FTSettings.AppDataFolder);
            localProvider = new FTOutlookSyncProvider();
            CheckLocalDatabaseStructure();

            syncAgent = new FTSyncAgent(subscriptions, localProvider, null);
            syncAgent.DoWork += new DoWorkEventHandler(SyncAgent_DoWork);
            syncAgent.ProgressChanged += new ProgressChangedEventHandler(SyncAgent_ProgressChanged);
            syncAgent.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SyncAgent_RunWorkerCompleted);
            syncAgent.SessionProgress += SyncAgent_SessionProgress;
            syncAgent.SessionStateChanged += SyncAgent_SessionStateChanged;
            localProvider.GettingSchema += LocalProvider_GettingSchema;
            localProvider.ApplyingServerChanges += LocalProvider_ApplyingServerChanges;
            localProvider.GettingOutlookItems += LocalProvider_GettingOutlookItems;
            localProvider.ChangeTrackingProgress += ChangeTracking_ChangeTrackingProgress;
            localProvider.SyncProgress += LocalProvider_SyncProgress;
            localProvider.ChangesApplied += LocalProvider_ChangesApplied;

            // One chained assignment gives both menu copies and the agent the saved offline state,
            // so the two menus and the agent agree from the start.
            mnuWorkOffline.Checked = mnuWorkOffline1.Checked = syncAgent.Offline = FTSettings.Offline;
            SetAutoRun();
        }

        /// <summary>
        /// Raised after Form_Load has returned, so the agent and all its handlers already exist
        /// when a run is started here.
        /// </summary>
        private void Form_Shown(object sender, EventArgs e)
        {
            // Started from the Run key (/AutoStart) the program stays in the tray; started by hand it shows its window.
            // (after Shown has returned: showing from inside Shown raises Shown again on Mono).
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "/AutoStart") < 0)
                BeginInvoke(new ActivateFormDelegate(ActivateForm));

            // Arms the scheduler, as each finished run does when online.
            if (canStartSynchronization && !FTSettings.Offline)
                syncAgent.StartSynchronization(new FTSyncParameters(0, FTSyncOption.Scheduled));
        }

        private void Form_Activated(object sender, EventArgs e)
        {
        }

        private void Form_Deactivate(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Only a close by the user is cancelled; other reasons such as a Windows shutdown or the
        /// task manager pass through, so the program never blocks a logoff.
        /// </summary>
        private void Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The close box only hides the window to the tray; Exit closes it.
            if (!exit && e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling keeps the form and its tray icon alive; ExitApplication sets exit
                // first, so its Close is not cancelled.
                e.Cancel = true;
                btnClose_Click(sender, e);
            }
        }

        /// <summary>
        /// A run in progress is stopped first. The tray icon is then hidden so it leaves the
        /// notification area as the process ends.
        /// </summary>
        private void Form_FormClosed(object sender, FormClosedEventArgs e)
        {
            StopSynchronization();
            trayIcon.Visible = false;
        }

        private void Form_Resize(object sender, EventArgs e)
        {
            // Minimized, the window lives in the tray only.
            if (WindowState == FormWindowState.Minimized && Visible)
                Visible = false;
        }

        /// <summary>
        /// Public and safe to call from any thread. Off the UI thread it calls itself again through
        /// Invoke and returns, so the window is only touched on its own thread.
        /// </summary>
        public void ActivateForm()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ActivateFormDelegate(ActivateForm));
                return;
            }

            // Shown first, then taken out of Minimized, then brought to the front; from the tray
            // the window is hidden and may still be minimized.
            Visible = true;
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void ExitApplication()
        {
            // Setting the flag before Close lets Form_FormClosing pass instead of hiding to the
            // tray.
            exit = true;
            Close();
        }

        private void StartTrayAnimation()
        {
            // The frame counter is reset so every animation starts on the first sync frame.
            trayAnimationFrame = 0;
            timer_TrayAnimation.Start();
        }

        private void StopTrayAnimation()
        {
            // The timer stops first so no further tick swaps the icon after it is set back to the
            // idle one. The current frame is disposed to release its handle.
            timer_TrayAnimation.Stop();
            trayIcon.Icon.Dispose();
            trayIcon.Icon = ResourceTrayAnimation.enable;
        }

        /// <summary>
        /// Each tick disposes the shown icon and puts up the next frame. The counter picks it
        /// modulo 4: for example, a counter of 5 gives index 1, the second frame, and the counter
        /// becomes 6.
        /// </summary>
        private void timer_TrayAnimation_Tick(object sender, EventArgs e)
        {
            Icon[] frames = { ResourceTrayAnimation.Sync1, ResourceTrayAnimation.Sync2, ResourceTrayAnimation.Sync3, ResourceTrayAnimation.Sync4 };
            trayIcon.Icon.Dispose();
            trayIcon.Icon = frames[trayAnimationFrame++ % frames.Length];
        }

        private void trayIcon_DoubleClick(object sender, EventArgs e)
        {
            ActivateForm();
        }

        private void mnuOpenDraraNia_Click(object sender, EventArgs e)
        {
            ActivateForm();
        }

        private void mnuClose_Click(object sender, EventArgs e)
        {
            btnClose_Click(sender, e);
        }

        private void mnuExitDraraNia_Click(object sender, EventArgs e)
        {
            ExitApplication();
        }

        private void mnuWorkOffline_Click(object sender, EventArgs e)
        {
            // Refresh repaints the window at once, so the closed menu is cleared before the work
            // below, which may take a while.
            Refresh();
            // The new state is the negation of the current check, written to both menu copies and
            // the agent in one chain.
            mnuWorkOffline.Checked = mnuWorkOffline1.Checked = syncAgent.Offline = !mnuWorkOffline.Checked;
            // Saved so that the next start reads it back in Form_Load.
            FTSettings.Offline = mnuWorkOffline.Checked;
            FTSettings.Save();
            // Going offline stops any run. Going online arms the scheduler the same way Form_Shown
            // does.
            if (mnuWorkOffline.Checked)
                StopSynchronization();
            else
                syncAgent.StartSynchronization(new FTSyncParameters(0, FTSyncOption.Scheduled));
        }

        private void mnuStopSynchronization_Click(object sender, EventArgs e)
        {
            Refresh();
            StopSynchronization();
        }

        /// <summary>
        /// The item's Checked is read as the state to apply. For example, with a height of 600 and
        /// a panel of 400, hiding leaves 200.
        /// </summary>
        private void mnuShowFolderList_Click(object sender, EventArgs e)
        {
            // Hidden, the window keeps its menu, toolbar and status only; shown again, it gets its size back.
            if (!mnuShowFolderList.Checked)
            {
                savedFormSize = Size;
                // MinimumSize is saved and then cleared, because otherwise it would stop the
                // height from shrinking by the panel's height.
                restoreSize = MinimumSize;
                MinimumSize = Size.Empty;
                Height -= panel1.Height;
            }
            else if (savedFormSize != Size.Empty)
            {
                // Reached only when a hide saved a size before; otherwise the size is left as it
                // is.
                MinimumSize = restoreSize;
                Size = savedFormSize;
            }
            panel1.Visible = mnuShowFolderList.Checked;
        }

        /// <summary>
        /// Published for other instances (Program) as long as the program runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // A null lease gives the remoted object an unlimited lifetime, so remoting never
            // disconnects it while the process lives.
            return null;
        }

        private void mnuSubscriptionSettings_Click(object sender, EventArgs e)
        {
            // The installed subscriptions with their folders and agreements; after OK the agreed ones are listed, as at start.
            FTSubscriptions installed = LoadSubscriptions(null);
            using (FormPrivacyFolders dialog = new FormPrivacyFolders(FTSettings.AppConfigurationFolder, installed))
                if (dialog.ShowDialog(this) == DialogResult.Cancel)
                    return;
            // The loop walks a copied list because removing entries from installed while
            // enumerating its own Values would throw.
            foreach (FTSubscription subscription in new List<FTSubscription>(installed.Values))
                if (!FormPrivacyFolders.IsAgreed(subscription.Name))
                    installed.Remove(subscription.Name);
            subscriptions = installed;
            FillFolderList();
        }

        /// <summary>
        /// One item per group of the folder list, as mnuReLogin_DropDownOpening fills its own.
        /// </summary>
        private void FillGroupMenu(object sender, EventHandler click)
        {
            // Rebuilt on every opening, so the items always match the groups the folder list shows
            // at that moment.
            ToolStripMenuItem menu = sender as ToolStripMenuItem;
            menu.DropDownItems.Clear();
            foreach (ListViewGroup group in folderList.Groups)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(group.Header, null, click);
                // The group's Tag is passed on; the click handlers cast it to FTSubscription.
                item.Tag = group.Tag;
                menu.DropDownItems.Add(item);
            }
        }

        private void mnuSynchronizeGroupNow_DropDownOpening(object sender, EventArgs e)
        {
            FillGroupMenu(sender, mnuSynchronizeGroup_Click);
        }

        private void mnuSynchronizeGroup_Click(object sender, EventArgs e)
        {
            Refresh();
            // Folder id 0 goes with the FolderGroup option; the subscription name set below picks
            // the group.
            FTSyncParameters parameters = new FTSyncParameters(0, FTSyncOption.FolderGroup);
            parameters.SubscriptionName = ((FTSubscription)((ToolStripItem)sender).Tag).Name;
            StartSynchronization(parameters);
        }

        private void mnuReSynchronizeGroup_DropDownOpening(object sender, EventArgs e)
        {
            FillGroupMenu(sender, mnuReSynchronizeGroup_Click);
        }

        private void mnuEnableDisableGroup_DropDownOpening(object sender, EventArgs e)
        {
            // After the items are built, each is checked when its subscription is enabled.
            FillGroupMenu(sender, mnuEnableDisableGroup_Click);
            foreach (ToolStripMenuItem item in ((ToolStripMenuItem)sender).DropDownItems)
                item.Checked = ((FTSubscription)item.Tag).Enabled;
        }

        private void mnuEnableDisableGroup_Click(object sender, EventArgs e)
        {
            FTSubscription subscription = (FTSubscription)((ToolStripItem)sender).Tag;
            // The flag is flipped in memory and then saved. FillFolderList redraws the list so the
            // rows show the new state.
            subscription.Enabled = !subscription.Enabled;
            SaveEnabled(subscription.Save, subscription.Enabled);
            FillFolderList();
        }

        /// <summary>
        /// Writes the enabled choice into the subscription's file, where the subscriptions are loaded from.
        /// </summary>
        private static void SaveEnabled(Action<Dictionary<string, string>> save, bool enabled)
        {
            // A failed save is only logged; the toggled value then stays in memory and is not
            // written to the file.
            try
            {
                // XmlConvert writes the flag as lower-case "true" or "false", the XML form of a
                // boolean.
                save(new Dictionary<string, string> { { "enabled", System.Xml.XmlConvert.ToString(enabled) } });
            }
            catch (Exception ex)
            {
                FTLog.Error(ex.Message);
            }
        }

        /// <summary>
        /// The subscription item of the folder list's focused row, or null.
        /// </summary>
        private FTSubscriptionItem GetFocusedSubscriptionItem()
        {
            // Null is returned when no row has focus, when the row is not an FTListViewItem, or
            // when its data is not a subscription item.
            FTListViewItem item = folderList.FocusedItem as FTListViewItem;
            return item == null ? null : item.ItemDataEx as FTSubscriptionItem;
        }

        private void mnuFolderList_Opening(object sender, CancelEventArgs e)
        {
            FTSubscriptionItem subscriptionItem = GetFocusedSubscriptionItem();
            // The context menu is cancelled whenever the focused row is not a subscription item,
            // so the folder commands below always have one to act on.
            e.Cancel = subscriptionItem == null;
            if (subscriptionItem != null)
            {
                mnuEnableDisableFolder.Checked = subscriptionItem.Enabled;
                // The check is read from the provider for this folder's table, the same source its
                // click handler flips.
                mnuShowUpdatedItemsInFolderAsUnread.Checked = localProvider.GetShowUpdatedItemsAsUnread(subscriptionItem.TableName);
            }
        }

        private void mnuSynchronizeFolderNow_Click(object sender, EventArgs e)
        {
            Refresh();
            FTSubscriptionItem subscriptionItem = GetFocusedSubscriptionItem();
            if (subscriptionItem == null)
                return;
            // The SingleFolder option uses the focused folder's id, and the item itself is passed
            // along with it.
            FTSyncParameters parameters = new FTSyncParameters(subscriptionItem.FolderID, FTSyncOption.SingleFolder);
            parameters.SubscriptionItem = subscriptionItem;
            StartSynchronization(parameters);
        }

        private void mnuReSynchronizeFolderNow_Click(object sender, EventArgs e)
        {
            Refresh();
            ReSynchronizeFolder(null);
        }

        private void mnuEnableDisableFolder_Click(object sender, EventArgs e)
        {
            FTSubscriptionItem subscriptionItem = GetFocusedSubscriptionItem();
            if (subscriptionItem == null)
                return;
            subscriptionItem.Enabled = !subscriptionItem.Enabled;
            SaveEnabled(subscriptionItem.Save, subscriptionItem.Enabled);
            // The row is drawn normally only when both the folder and its subscription are
            // enabled. For example, an enabled folder in a disabled subscription stays gray.
            folderList.GetItem(subscriptionItem.FolderID).ForeColor = subscriptionItem.Enabled && subscriptionItem.Subscription.Enabled ? folderList.ForeColor : Color.Gray;
        }

        private void mnuMarkFolderAsSynchronized_Click(object sender, EventArgs e)
        {
            FTSubscriptionItem subscriptionItem = GetFocusedSubscriptionItem();
            if (subscriptionItem == null)
                return;
            // The folder's table is flagged as initialized on the provider's connection, and the
            // row's progress text is set to match.
            localProvider.SetSyncInitialized(subscriptionItem.TableName, true, localProvider.Connection as SqlCeConnection, null);
            folderList.SetProgress(subscriptionItem.FolderID, Properties.Resources.progressSynchronized);
        }

        private void mnuOpenFolderInOutlook_Click(object sender, EventArgs e)
        {
            FTSubscriptionItem subscriptionItem = GetFocusedSubscriptionItem();
            if (subscriptionItem == null)
                return;
            try
            {
                // The folder is looked up through the Redemption session. Its entry id and store
                // id then let Outlook's own object model open it in an Outlook window.
                IRDOFolder folder = localProvider.OutlookSession.GetFolder(subscriptionItem);
                if (folder != null)
                    new Outlook.Application().Session.GetFolderFromID(folder.EntryID, folder.StoreID).Display();
            }
            catch (Exception ex)
            {
                // Any failure, for example when Outlook cannot be started or the folder cannot be
                // found, is logged and the menu command does nothing more.
                FTLog.Error(ex.Message);
            }
        }

        private void mnuShowUpdatedItemsInFolderAsUnread_Click(object sender, EventArgs e)
        {
            FTSubscriptionItem subscriptionItem = GetFocusedSubscriptionItem();
            if (subscriptionItem == null)
                return;
            // The new value is taken from the provider's stored setting, not from the menu's
            // check, and the stored setting is flipped.
            localProvider.SetShowUpdatedItemsAsUnread(subscriptionItem.TableName, !localProvider.GetShowUpdatedItemsAsUnread(subscriptionItem.TableName));
        }
    }
}
