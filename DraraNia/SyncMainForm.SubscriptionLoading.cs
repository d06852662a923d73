/*
 * Handles the main form's menu and button events and loads the subscription configuration that
 * drives synchronization. LoadConfiguration resets settings and loads CDO constant definitions. It
 * then reads subscription files from disk, replacing remote-type entries with data fetched from
 * their provider and attaching mapping files. It may ask for a configuration folder when none are
 * found, drops subscriptions the user has not agreed to, and fills the folder list view with one
 * group per subscription. The shared canStartSynchronization flag decides whether later steps run.
 * StartSynchronization marks the chosen items unsynchronized before handing the parameters to
 * syncAgent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Runtime.Remoting;
using System.Windows.Forms;
using Microsoft.Win32;

using Outlook = Microsoft.Office.Interop.Outlook;

using JaldaRel.Client.Controls;
using JaldaRel.Client.Images;
using JaldaRel.Client.Licensing;
using JaldaRel.Client.OutlookItems.CdoConstants;
using JaldaRel.Client.OutlookProvider;
using JaldaRel.Client.Synchronization;
using JaldaRel.Configuration;
using JaldaRel.Exceptions;
using JaldaRel.Interfaces.Subscriptions;
using JaldaRel.Log;
using JaldaRel.Subscriptions;
using JaldaRel.SubscriptionProviders;
using System.Diagnostics;
using System.Data.SqlServerCe;
using JaldaRel.Utils.SystemMonitor;
using Microsoft.Synchronization.Data.SqlServerCe;
using Microsoft.Synchronization.Data;

namespace DraraNia
{
    public partial class SyncMainForm : Form, JaldaRel.Utils.SystemMonitor.IFTIpcClient
    {
        /// <summary>
        /// The menu item's Tag carries the FTSubscription. ReSynchronizeGroup returns at once when
        /// it is null.
        /// </summary>
        private void mnuReSynchronizeGroup_Click(object sender, EventArgs e)
        {
            // Refresh forces an immediate repaint, so the area under the closed menu is redrawn
            // before the modal question and the stop wait that follow.
            Refresh();

            ToolStripMenuItem item = sender as ToolStripMenuItem;
            FTSubscription subscription = item.Tag as FTSubscription;

            ReSynchronizeGroup(subscription);
        }

        private void mnuSynchronizeAllGroups_Click(object sender, EventArgs e)
        {
            Refresh();
            // AllFolders is used with folder id 0: every item of every subscription is marked
            // unsynchronized before the agent starts.
            StartSynchronization(new FTSyncParameters(0, FTSyncOption.AllFolders));
        }

        private void mnuDraraNiaHelp_Click(object sender, EventArgs e)
        {
            string path = @"http://www.vendor.example/documentation/DraraNia_UserHelp.pdf";
            Help.ShowHelp(this, path);
        }

        private void mnuAboutDraraNia_Click(object sender, EventArgs e)
        {
            using (SyncAbout dialog = new SyncAbout())
            {
                // The dialog shows the local provider's client id; this handler expects
                // localProvider to be set.
                dialog.ClientID = localProvider.ClientId.ToString();
                dialog.ShowDialog(this);
            }
        }

        private void mnuCorporateSite_Click(object sender, EventArgs e)
        {
            Refresh();
            // The Tag holds the target string of the menu item; RunProcess ignores a null or empty
            // one.
            RunProcess((string)mnuCorporateSite.Tag);
        }

        private void mnuCorporateHelp_Click(object sender, EventArgs e)
        {
            Refresh();
            RunProcess((string)mnuCorporateHelp.Tag);
        }

        private void RunProcess(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;

            try
            {
                // Process.Start hands the string to the shell, so a URL opens in its default
                // handler. Any failure is shown in a message box and not propagated.
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void mnuSendErrorLog_Click(object sender, EventArgs e)
        {
            ReportProblem();
        }

        /// <summary>
        /// Zips the log folder and opens a prepared Outlook mail with the archive attached.
        /// inReport is set while the report is built, and the outer finally clears it when the
        /// method ends.
        /// </summary>
        public void ReportProblem()
        {
            try
            {
                try
                {
                    if (inReport)
                        return;
                    inReport = true;

                    //Бекапим лог и отправляем разработчикам
                    string zipFile = string.Empty;
                    string appLogFolder = FTSettings.AppLogFolder;
                    if (Directory.Exists(appLogFolder))
                    {
                        // A fresh randomly named folder under the temp path gives each report its
                        // own archive, so an earlier zip is never picked up.
                        string tmp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                        if (!Directory.Exists(tmp))
                            Directory.CreateDirectory(tmp);

                        zipFile = Path.Combine(tmp, "DraraNia_ErrorLog.zip");
                        CDZipNET Zipper;
                        Zipper = new CDZipNET();
                        if (Zipper != null)
                        {
                            Zipper.QuietFlag = true;  // operate quietly without messages
                            Zipper.ZIPFile = zipFile;  // set the name of the zipfile to be operated on
                            Zipper.WaitSeconds = 0;  // set the number of seconds to wait for other processes ready access to the zipfile, 0 is default 
                            // The pattern is wrapped in quotes so a log folder path containing
                            // spaces is passed as a single item.
                            Zipper.ItemList = "\"" + Path.Combine(appLogFolder, "*.*") + "\"";  // The item specification string
                            Zipper.RecurseFlag = true;  // recurse folders
                            Zipper.NoDirectoryNamesFlag = true;  // strip off the folder component of each file
                            Zipper.MessageCallbackFlag = true;  // use callback function to process error messages instead of displaying a message box
                            Zipper.ActionDZ = CDZipNET.DZACTION.DZACTION_ADD;  // set the action to zip

                            // if there is a problem with the task, report it
                            if (Zipper.ErrorCode != CDZipNET.ZIPRESPONSE.ZR_OK)
                            {
                                // A zip failure is only logged. The mail is still created, and the
                                // archive is attached later only if the file exists.
                                FTLog.Error(string.Format(DraraNia.Properties.Resources.msgUnableToPack, Zipper.ErrorCode.ToString()));
                            }

                            Zipper.Dispose(); Zipper = null;
                        }
                        else
                            FTLog.Error(string.Format(DraraNia.Properties.Resources.msgCantCreateZip, Zipper.ErrorCode.ToString()));
                    }

                    //Пишем письма
                    Outlook.Application app = new Outlook.Application();

                    // Creates a new mail through Outlook automation; both COM objects are released
                    // below through DisposeComObject.
                    Outlook.MailItem eMail = (Outlook.MailItem)app.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
                    if (eMail != null)
                    {
                        // A non-empty BugReportEmail setting overrides the built-in recipient.
                        string to = FTSettings.GetStringValue("BugReportEmail");
                        if (string.IsNullOrEmpty(to))
                            to = "support@vendor.example";
                        eMail.To = to;
                        string clientID = string.Empty;
                        if (localProvider != null)
                            clientID = localProvider.ClientId.ToString();
                        // The subject is filled from the resource format with the entry assembly
                        // version and the client id. The client id is empty when localProvider is
                        // null.
                        eMail.Subject = string.Format(DraraNia.Properties.Resources.txtReportSubject, AssemblyVersion, clientID);

                        eMail.Body = DraraNia.Properties.Resources.txtReportBody;

                        // The archive is attached by value, so the mail carries its own copy of
                        // the zip.
                        if (!string.IsNullOrEmpty(zipFile) && File.Exists(zipFile))
                            eMail.Attachments.Add(zipFile, Outlook.OlAttachmentType.olByValue, 1, null);

                        // Display(false) shows the mail without blocking, leaving the user to
                        // review and send it; nothing is sent automatically.
                        eMail.Display(false);
                    }

                    // This runs even when CreateItem gave null, because DisposeComObject returns
                    // at once for null.
                    DisposeComObject(eMail);
                    eMail = null;

                    DisposeComObject(app);
                    app = null;
                }
                catch (Exception ex)
                {
                    // Any failure in zipping or mail creation is logged and swallowed, so the menu
                    // handler never sees an exception.
                    FTLog.Error(ex.Message);
                }
            }
            finally
            {
                inReport = false;
            }
        }

        private static string AssemblyVersion
        {
            get
            {
                // Takes the version of the entry assembly, meaning the running executable, in
                // Version.ToString form, e.g. 2.1.0.5.
                System.Version version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
                return version.ToString();
            }
        }

        /// <summary>
        /// ReleaseComObject returns the wrapper's remaining reference count, and the loop keeps
        /// releasing until that count reaches zero. A non-COM object leaves refCount at 0, so the
        /// loop ends after one pass. Exceptions are swallowed.
        /// </summary>
        private static void DisposeComObject(object o)
        {
            int refCount = 0;
            if (o == null)
                return;
            try
            {
                do
                {
                    if (System.Runtime.InteropServices.Marshal.IsComObject(o))
                        refCount = System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
                } while (refCount > 0);
            }
            catch
            {
                //ignore all errors
            }
        }

        private void mnuNoLog_Click(object sender, EventArgs e)
        {
            // Each logging menu entry stores its trace level and saves the settings at once, so
            // the choice persists across runs.
            FTSettings.TraceLevel = TraceLevel.Off;
            FTSettings.Save();
        }

        private void mnuLogErrors_Click(object sender, EventArgs e)
        {
            FTSettings.TraceLevel = TraceLevel.Error;
            FTSettings.Save();
        }

        private void mnuLogErrorsAndDetails_Click(object sender, EventArgs e)
        {
            FTSettings.TraceLevel = TraceLevel.Info;
            FTSettings.Save();
        }

        private void mnuLogOptions_DropDownOpening(object sender, EventArgs e)
        {
            // The check marks are recomputed from the stored level each time the menu opens.
            // Verbose and Warning fall to the default case and show as no logging.
            TraceLevel level = FTSettings.TraceLevel;
            switch (level)
            {
                case TraceLevel.Off:
                    mnuLogErrors.Checked = false;
                    mnuNoLog.Checked = true;
                    mnuLogErrorsAndDetails.Checked = false;
                    break;
                case TraceLevel.Error:
                    mnuLogErrors.Checked = true;
                    mnuNoLog.Checked = false;
                    mnuLogErrorsAndDetails.Checked = false;
                    break;
                case TraceLevel.Info:
                    mnuLogErrors.Checked = false;
                    mnuNoLog.Checked = false;
                    mnuLogErrorsAndDetails.Checked = true;
                    break;
                default:
                    mnuLogErrors.Checked = false;
                    mnuNoLog.Checked = true;
                    mnuLogErrorsAndDetails.Checked = false;
                    break;
            }
        }

        private void folderList_ItemActivate(object sender, EventArgs e)
        {
        }

        private void folderList_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
        }

        private void folderList_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void btnSync_Click(object sender, EventArgs e)
        {
            Refresh();
            StartSynchronization(new FTSyncParameters(0, FTSyncOption.AllFolders));
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            Refresh();
            // The stop result is not acted on here.
            StopSynchronization();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Closing only minimizes and hides the window; the form and its sync agent stay alive.
            WindowState = FormWindowState.Minimized;
            this.Visible = false;

            // Forces a collection and waits for finalizers, so objects no longer referenced are
            // reclaimed while the window is hidden.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Decides whether the local database schema is current. An empty stored version, or one
        /// lower than the required literal, triggers a drop and recreate, after which the required
        /// version is stored. For example, a stored "1.0" is less than the required version, so the
        /// database is rebuilt. Returns false only when the drop fails, and in that case also
        /// clears canStartSynchronization. Messages are shown only in Offline mode.
        /// </summary>
        private bool CheckLocalDatabaseStructure()
        {
            if (localProvider == null)
                return false;
            string localDatabaseVersion = "1.01.0087";
            bool needCheck = false;
            string databaseVersion = localProvider.GetLocalDatabaseVersion();
            if (string.IsNullOrEmpty(databaseVersion))
                needCheck = true;
            else
            {
                System.Version currentVersion = new System.Version(databaseVersion);
                if (currentVersion < new System.Version(localDatabaseVersion))
                    needCheck = true;
            }

            if (needCheck)
            {
                if (localProvider.DropDatabase())
                {
                    localProvider.CreateDataBase();
                    localProvider.SetLocalDatabaseVersion(localDatabaseVersion);
                    if (FTSettings.Offline)
                        MessageBox.Show(
                            "Local Database Structure has being changed.\r\nAll Folders have to be re-synchronized.");

                    return true;
                }
                else
                {
                    canStartSynchronization = false;
                    if (FTSettings.Offline)
                        MessageBox.Show(
    "Local Database Structure has to be changed.\r\nPlease exit the Application.\r\nDelete local Database \"DraraNia.sdf\".\r\nRun the Application again.");
                    return false;
                }
            }
            return true;
        }

        private void LoadConfiguration()
        {
            // Settings are reset first and CDO constants are loaded before subscriptions are read.
            // LoadSubscriptions then sets canStartSynchronization, which gates every later step.
            FTSettings.Reset();
            canStartSynchronization = false;

            // This is cleared here and set again by LoadSubscriptions when reading the
            // subscriptions folder fails.
            exception = null;

            LoadCdoConstants();

            subscriptions = LoadSubscriptions(null);

            if (!canStartSynchronization)
            {
                return;
            }

            // With no subscriptions, the user is asked for a configuration folder. Its
            // Subscriptions subfolder is read only to feed the privacy dialog; on OK, the default
            // folder is read again.
            if ((subscriptions == null) || (subscriptions.Count == 0))
            {
                string configPath = string.Empty;
                DialogResult result = DialogResult.Cancel;
                using (FormNoConfig dialog = new FormNoConfig())
                {
                    result = dialog.ShowDialog(this);
                    configPath = dialog.ConfigPath;
                }

                // Cancel or an empty path skips the import. The flag left by the last
                // LoadSubscriptions call then decides whether to continue.
                if (configPath != string.Empty && result != DialogResult.Cancel)
                {
                    FTSubscriptions tmpSubscriptions = LoadSubscriptions(Path.Combine(configPath, "Subscriptions"));
                    using (FormPrivacyFolders dlg = new FormPrivacyFolders(configPath, tmpSubscriptions))
                    {
                        result = dlg.ShowDialog();
                    }

                    if (result == DialogResult.OK)
                    {
                        subscriptions = LoadSubscriptions(null);
                    }
                    else
                    {
                        string message = global::DraraNia.Properties.Resources.msgNoFileURL;

                        // Only a No result shows the message; any non-OK result is copied to the
                        // form's DialogResult.
                        if (result == DialogResult.No)
                            MessageBox.Show(message);

                        this.DialogResult = result;
                    }
                }
                if (!canStartSynchronization)
                {
                    return;
                }
            }

            // The agreement check can remove subscriptions, so it runs before the list view is
            // filled.
            CheckUserAgreements();

            FillFolderList();
        }

        private void LoadCdoConstants()
        {
            // Clears earlier constant definitions so a reload does not add them twice. The
            // property sets file is added with no schema path, and each constant file gets the
            // CdoConstants.xsd schema path.
            FTCdoConstants.Clear();
            FTCdoPropertySets.Add(FTSettings.GetCdoConstantsPath("CdoPropSets.xml"), null);

            string schemaPath = FTSettings.GetDataSchemaPath("CdoConstants.xsd");
            FTCdoConstants.Add(FTSettings.GetCdoConstantsPath("CdoAppointments.xml"), schemaPath);
            FTCdoConstants.Add(FTSettings.GetCdoConstantsPath("CdoCommon.xml"), schemaPath);
            FTCdoConstants.Add(FTSettings.GetCdoConstantsPath("CdoContacts.xml"), schemaPath);
            FTCdoConstants.Add(FTSettings.GetCdoConstantsPath("CdoDistLists.xml"), schemaPath);
            FTCdoConstants.Add(FTSettings.GetCdoConstantsPath("CdoJournalEntries.xml"), schemaPath);
            FTCdoConstants.Add(FTSettings.GetCdoConstantsPath("CdoMails.xml"), schemaPath);
            FTCdoConstants.Add(FTSettings.GetCdoConstantsPath("CdoMeetings.xml"), schemaPath);
            FTCdoConstants.Add(FTSettings.GetCdoConstantsPath("CdoMessages.xml"), schemaPath);
            FTCdoConstants.Add(FTSettings.GetCdoConstantsPath("CdoNotes.xml"), schemaPath);
            FTCdoConstants.Add(FTSettings.GetCdoConstantsPath("CdoPosts.xml"), schemaPath);
            FTCdoConstants.Add(FTSettings.GetCdoConstantsPath("CdoTasks.xml"), schemaPath);

            FTCdoConstants.Add(FTSettings.GetCdoConstantsPath("CdoOthers.xml"), schemaPath);
        }

        /// <summary>
        /// For each item with no loaded mapping, searches the mappings folder recursively for
        /// MappingName, adding .xml when it is missing, and loads the first match. The attachment
        /// mapping is resolved the same way. An item whose file is not found is skipped with
        /// continue, which also skips its attachment. Errors are handled per item: traced, shown
        /// only in Offline mode, and the loop goes on.
        /// </summary>
        private void LoadLocalMapping(FTSubscription subscription)
        {
            foreach (FTSubscriptionItem item in subscription.SubItems)
            {
                try
                {
                    if (item.Mapping == null && !string.IsNullOrEmpty(item.MappingName))
                    {
                        string fileName = item.MappingName;
                        // The extension test ignores case, so "Contacts.XML" is kept as is while
                        // "Contacts" becomes "Contacts.xml".
                        if (!fileName.ToLower().EndsWith(".xml"))
                            fileName += ".xml";

                        string mappingsPath = FTSettings.GetMappingsPath(null);
                        // The folder is created when missing so the GetFiles call below does not
                        // throw DirectoryNotFoundException.
                        if (!Directory.Exists(mappingsPath))
                            Directory.CreateDirectory(mappingsPath);
                        string[] files = Directory.GetFiles(mappingsPath, fileName, System.IO.SearchOption.AllDirectories);

                        if (files != null && files.Length > 0)
                        {
                            fileName = files[0];
                            item.Mapping = new FTMapping(fileName);
                        }
                        else
                            continue;
                    }

                    FTSubscriptionAttachment attachment = item.Attachment;
                    if (attachment != null && attachment.Mapping == null && !string.IsNullOrEmpty(attachment.MappingName))
                    {
                        string fileName = attachment.MappingName;
                        if (!fileName.ToLower().EndsWith(".xml"))
                            fileName += ".xml";

                        string[] files = Directory.GetFiles(FTSettings.GetMappingsPath(null), fileName, System.IO.SearchOption.AllDirectories);

                        if (files != null && files.Length > 0)
                        {
                            // A search pattern with a three-letter extension also matches longer
                            // extensions that start with it, so the found name is compared
                            // exactly, ignoring case, before it is used.
                            if (Path.GetFileName(files[0]).ToLower() == fileName.ToLower())
                            {
                                fileName = files[0];
                                attachment.Mapping = new FTMapping(fileName);
                            }
                            else
                                continue;
                        }
                        else
                            continue;
                    }
                }
                catch (Exception ex)
                {
                    string message = "LoadLocalMapping: " + ex.Message;
                    Trace.TraceError(message);
                    if (FTSettings.Offline)
                        MessageBox.Show(message, string.Format("DraraNia - {0}", global::DraraNia.Properties.Resources.msgHeaderInfo), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Works like LoadLocalMapping but reads mapping bytes by name from the remote provider.
        /// Null or empty data skips the rest of that item. Per-item failures are traced and shown
        /// only in Offline mode, and the outer catch discards anything else.
        /// </summary>
        private void LoadRemoteMapping(FTSubscription subscription, IFTSubscriptionProvider remoteSubscriptionProvider)
        {
            try
            {

                foreach (FTSubscriptionItem item in subscription.SubItems)
                {
                    try
                    {
                        if (item.Mapping == null && !string.IsNullOrEmpty(item.MappingName))
                        {
                            byte[] data = remoteSubscriptionProvider.ReadMapping(item.MappingName);
                            if (data == null || data.Length == 0)
                                continue;
                            item.Mapping = new FTMapping(data);
                        }

                        FTSubscriptionAttachment attachment = item.Attachment;
                        if (attachment != null && attachment.Mapping == null && !string.IsNullOrEmpty(attachment.MappingName))
                        {
                            byte[] data = remoteSubscriptionProvider.ReadMapping(attachment.MappingName);
                            if (data == null || data.Length == 0)
                                continue;
                            attachment.Mapping = new FTMapping(data);
                        }
                    }
                    catch (Exception ex)
                    {
                        string message = "LoadMappings: " + ex.Message;
                        Trace.TraceError(message);
                        if (FTSettings.Offline)
                            MessageBox.Show(message, string.Format("DraraNia - {0}", global::DraraNia.Properties.Resources.msgHeaderInfo), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fetches the subscription's data by name from its own provider and parses it through
        /// tmpSubscriptions.GetSubscriptions. Each result is marked remote and loaded, given the
        /// original file name, and has its mappings loaded from the same provider. Returns null
        /// when there is no provider or no data, and the caller then keeps the original entry.
        /// </summary>
        private FTSubscription[] LoadRemoteSubscriptions(FTSubscription subscription, FTSubscriptions tmpSubscriptions)
        {
            IFTSubscriptionProvider subscriptionProvider = CreateSubscriptionProvider(subscription);
            if (subscriptionProvider == null)
                return null;
            byte[] subscriptionData = subscriptionProvider.ReadSubscription(subscription.Name);
            if (subscriptionData == null || subscriptionData.Length == 0)
                return null;

            FTSubscription[] result = tmpSubscriptions.GetSubscriptions(subscriptionData);
            foreach (FTSubscription item in result)
            {
                item.IsRemote = true;
                item.Loaded = true;
                item.FileName = subscription.FileName;
                LoadRemoteMapping(item, subscriptionProvider);
            }
            return result;
        }

        /// <summary>
        /// Reads every subscription file from the given folder, or from the configured
        /// subscriptions folder when folder is null or empty, creating it if missing. One file may
        /// yield several subscriptions. Remote ones are replaced by what their provider returns,
        /// and local ones get their mapping files. A failing file is logged and skipped. A failure
        /// of the folder step clears canStartSynchronization, stores an FTException and returns
        /// what was loaded so far.
        /// </summary>
        private FTSubscriptions LoadSubscriptions(string folder)
        {
            // The flag is set true up front, so an empty folder still allows synchronization.
            canStartSynchronization = true;
            FTSubscriptions result = new FTSubscriptions();

            FTFsSubscriptionProvider subscriptionProvider = new FTFsSubscriptionProvider();
            try
            {
                string[] subFiles;
                try
                {
                    if (string.IsNullOrEmpty(folder))
                        folder = FTSettings.GetSubscriptionsPath(null);
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);
                    subFiles = subscriptionProvider.ReadSubscriptionList(folder);
                    if (subFiles == null || subFiles.Length <= 0)
                        return result;

                    foreach (string fileName in subFiles)
                    {
                        try
                        {
                            //читаем данные
                            byte[] subscriptionData = subscriptionProvider.ReadSubscription(fileName);
                            if (subscriptionData == null || subscriptionData.Length == 0)
                                continue;

                            //Формируем подписки и добавляем к общему списку
                            FTSubscription[] lastSubscriptions = result.Add(subscriptionData);

                            foreach (FTSubscription lastSubscription in lastSubscriptions)
                            {
                                lastSubscription.FileName = fileName;
                                if (lastSubscription.IsRemote)
                                {
                                    // When the provider returns subscriptions, the file's entry is
                                    // removed by name and replaced by them. Otherwise the entry
                                    // stays as read from the file.
                                    FTSubscription[] newSubscriptions = LoadRemoteSubscriptions(lastSubscription, result);
                                    if (newSubscriptions != null && newSubscriptions.Length > 0)
                                    {
                                        result.Remove(lastSubscription.Name);
                                        result.Add(newSubscriptions);
                                    }
                                }
                                else
                                {
                                    LoadLocalMapping(lastSubscription);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            string error = string.Format(global::DraraNia.Properties.Resources.msgCannotLoadSubscriptionFile, fileName);
                            FTLog.Error(error + ": " + ex.Message);
                        }
                    }

                    //Чиним имена папок если надо
                    using (FTSession session = new FTSession())
                    {
                        // Every sub item goes through FixFolderName in one shared session; a
                        // failure on one item is logged and the rest continue.
                        foreach (FTSubscription subscription in result.Values)
                        {
                            foreach (FTSubscriptionItem subItem in subscription.SubItems)
                            {
                                try
                                {
                                    session.FixFolderName(subItem);
                                }
                                catch (Exception ex)
                                {
                                    FTLog.Error(ex.Message);
                                }
                            }
                        }
                    }
                    canStartSynchronization = true;
                }
                catch (Exception ex)
                {
                    string error = global::DraraNia.Properties.Resources.msgCannotLoadSubscriptions;
                    canStartSynchronization = false;
                    exception = new FTException(error);
                    FTLog.Error(error + ": " + ex.Message);
                    return result;
                }
            }
            finally
            {
                subscriptionProvider = null;

                folderList.EndUpdate();
                // The buttons follow whether anything loaded, on every exit path, including the
                // failure return.
                EnableSyncButton(result.Count > 0);
            }
            return result;
        }

        /// <summary>
        /// Toggles the sync button and every synchronization-related menu entry together, including
        /// stop, re-login and enable/disable. With no subscriptions, all of them are greyed out.
        /// </summary>
        private void EnableSyncButton(bool Value)
        {
            btnSync.Enabled = Value;
            mnuSynchronizeGroupNow.Enabled = Value;
            mnuSynchronizeAllGroups.Enabled = Value;
            mnuStopSynchronization.Enabled = Value;
            mnuEnableDisableGroup.Enabled = Value;
            mnuSynchronizeNow.Enabled = Value;
            mnuReSynchronizeGroup.Enabled = Value;
            mnuReLogin.Enabled = Value;
        }

        /// <summary>
        /// Reads a value per subscription name under the application's key in HKCU, and only a
        /// value of 1 counts as agreed. A missing value returns the default -1, and a missing key
        /// also counts as unagreed. The unagreed subscriptions go to FormPrivacyFolders. Each one
        /// the user does not accept is removed from subscriptions, and all of them are removed when
        /// the dialog does not close with OK.
        /// </summary>
        private void CheckUserAgreements()
        {
            if (!canStartSynchronization)
                return;

            if (subscriptions == null)
                return;

            try
            {
                FTSubscriptions unagreedSubscriptions = new FTSubscriptions();

                foreach (FTSubscription item in subscriptions.Values)
                {
                    // CreateSubKey opens the key or creates it if absent, so a first run works.
                    // The key is reopened and closed for each subscription.
                    RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(FTSettings.AppRegistryPath + "\\Subscriptions");
                    if (subkey != null)
                    {
                        object val = subkey.GetValue(item.Name, -1);
                        subkey.Close();
                        if (val != null)
                        {
                            if ((int)val != 1)
                            {
                                try
                                {
                                    unagreedSubscriptions.Add(item.Name, item);
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            try
                            {
                                unagreedSubscriptions.Add(item.Name, item);
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        try
                        {
                            unagreedSubscriptions.Add(item.Name, item);
                        }
                        catch { }
                    }
                }

                if (unagreedSubscriptions.Count > 0)
                {
                    using (FormPrivacyFolders dlg = new FormPrivacyFolders(FTSettings.AppConfigurationFolder, unagreedSubscriptions))
                    {
                        DialogResult result = dlg.ShowDialog(this);
                        foreach (FTSubscription item in unagreedSubscriptions.Values)
                        {
                            if (result != DialogResult.OK || !FormPrivacyFolders.IsAgreed(item.Name))
                            {
                                try
                                {
                                    subscriptions.Remove(item.Name);
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FTLog.Error(ex.Message);
            }
            finally
            {
                // This runs after the removals, so the buttons reflect the subscriptions that are
                // left.
                EnableSyncButton(subscriptions != null && subscriptions.Count > 0);
            }
        }

        /// <summary>
        /// Rebuilds the list view with one ListViewGroup per subscription, keyed and tagged by it,
        /// and one FTListViewItem per sub item. Item ids come from the folderID counter, which is
        /// not reset here, so ids keep growing across reloads. Each id is written back to the
        /// item's FolderID, which single-folder syncs use.
        /// </summary>
        private void FillFolderList()
        {
            try
            {
                folderList.BeginUpdate();

                folderList.Groups.Clear();
                folderList.Items.Clear();

                if (subscriptions == null)
                    return;

                foreach (FTSubscription subscription in subscriptions.Values)
                {
                    //Название группы
                    string name = subscription.Description;
                    if (string.IsNullOrEmpty(name))
                        name = subscription.Name;

                    // Line breaks and tabs are stripped so the group header stays on one line.
                    name = name.Replace("\r", "").Replace("\n", "").Replace("\t", "");
                    //Если подписка выключена то добавляем сообщение к синхронизации
                    if (!subscription.Enabled)
                        name = name + " " + global::DraraNia.Properties.Resources.txtSubscriptionDisabled;

                    ListViewGroup group = new ListViewGroup(subscription.Name, name);
                    group.Tag = subscription;
                    folderList.Groups.Add(group);
                    foreach (FTSubscriptionItem item in subscription.SubItems)
                    {
                        // The counter is incremented before use, so a counter at 0 gives the first
                        // item id 1, and two subscriptions with 2 and 3 items get ids 1 to 5.
                        folderID++;
                        item.FolderID = folderID;
                        // Every item starts unsynchronized after a fill.
                        item.Synchronized = false;

                        int imgIndex = FTOutlookSmallIcons.GetImageIndex(item.FolderType);
                        FTListViewItem lvi = new FTListViewItem(item.DisplayText, imgIndex, folderID, item);

                        // A disabled subscription or item is still listed, but greyed out.
                        if (!subscription.Enabled || !item.Enabled)
                        {
                            lvi.ForeColor = Color.Gray;
                        }

                        lvi.Group = group;
                        folderList.Items.Add(lvi);
                    }
                }
            }
            catch (Exception ex)
            {
                FTLog.Error(ex.Message);
            }
            finally
            {
                folderList.EndUpdate();
            }
        }

        /// <summary>
        /// Refuses to start while the agent is busy. Clears the Synchronized flag on exactly the
        /// items the option covers: all items, plus the list statuses, for AllFolders; the named
        /// subscription's items for FolderGroup; and the one item for SingleFolder. Offline mode
        /// comes from the Work Offline menu check at the moment of the call.
        /// </summary>
        private void StartSynchronization(FTSyncParameters parameters)
        {
            if (syncAgent.IsBusy)
            {
                MessageBox.Show(DraraNia.Properties.Resources.msgSyncIsBusy);
                return;
            }

            switch (parameters.SyncOption)
            {
                case FTSyncOption.AllFolders:
                    folderList.ClearStatuses();
                    foreach (FTSubscription subscription in subscriptions.Values)
                    {
                        foreach (FTSubscriptionItem item in subscription.SubItems)
                        {
                            item.Synchronized = false;
                        }
                    }
                    break;
                case FTSyncOption.FolderGroup:
                    // The lookup is by name, so SubscriptionName must match a loaded subscription.
                    FTSubscription currentSubscription = subscriptions[parameters.SubscriptionName];
                    foreach (FTSubscriptionItem item in currentSubscription.SubItems)
                    {
                        item.Synchronized = false;
                    }
                    break;
                case FTSyncOption.SingleFolder:
                    parameters.SubscriptionItem.Synchronized = false;
                    break;
            }
            syncAgent.Offline = mnuWorkOffline.Checked;
            syncAgent.StartSynchronization(parameters);
        }

        /// <summary>
        /// With a null argument, the focused list item supplies the folder id and the sub item.
        /// After confirmation, if the agent stops, the folder is reset and a single-folder sync is
        /// started. If the agent does not stop within the wait, the resync is stored as
        /// pendingAction, handled by ExecutePendingReSynchonization with the item as its argument.
        /// The method refuses while a pending action already exists.
        /// </summary>
        private void ReSynchronizeFolder(FTSubscriptionItem subscriptionItem)
        {
            if (pendingAction != null)
            {
                MessageBox.Show(DraraNia.Properties.Resources.msgCannotPerformAction);
                return;
            }

            int folderID = 0;
            if (subscriptionItem == null)
            {
                FTListViewItem item = folderList.FocusedItem as FTListViewItem;
                if (item == null)
                    return;

                // ItemData holds the id that FillFolderList assigned to this item.
                folderID = (int)item.ItemData;
                subscriptionItem = item.ItemDataEx as FTSubscriptionItem;
            }
            else
                folderID = subscriptionItem.FolderID;

            if (MessageBox.Show(string.Format(DraraNia.Properties.Resources.msgResyncFolder, subscriptionItem.DisplayText), this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
                return;
            canStartSynchronization = false;
            if (StopSynchronization())
            {
                if (localProvider.ResetFolder(subscriptionItem))
                {
                    FTSyncParameters parameters = new FTSyncParameters(folderID, FTSyncOption.SingleFolder);
                    parameters.SubscriptionItem = subscriptionItem;
                    StartSynchronization(parameters);
                }
            }
            else
            {
                pendingAction = new PendingAction(ExecutePendingReSynchonization);
                pendingActionArgs = subscriptionItem;
            }
        }
    }
}
