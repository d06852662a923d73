/*
 * Runs synchronization one subscription folder at a time for this window. DoWork does not sync
 * anything itself: it picks the next item not yet marked Synchronized, prepares it, and hands the
 * parameters on as its result. RunWorkerCompleted reports the outcome, marks the item done, and
 * restarts the agent on the next pending item; when none is left it checks for a restart, goes
 * offline or starts a new scheduled run. Progress events from change tracking and both providers
 * are marshalled to the UI thread, honour a pending cancel, and feed SetProgress. Defining TRACE
 * makes the Trace.WriteLine calls in this file compile.
 */
#define TRACE

namespace DraraNia
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Data.SqlServerCe;
    using System.Diagnostics;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;

    using Microsoft.Synchronization;
    using Microsoft.Synchronization.Data;
    using Microsoft.Synchronization.Data.SqlServerCe;

    using JaldaRel.Utils.SystemMonitor;
    using JaldaRel.Client.Licensing;
    using JaldaRel.Client.Controls;
    using JaldaRel.Client.OutlookProvider;
    using JaldaRel.Client.Synchronization;
    using JaldaRel.Configuration;
    using JaldaRel.Data;
    using JaldaRel.Exceptions;
    using JaldaRel.Interfaces.Synchronization;
    using JaldaRel.InternetService;
    using JaldaRel.Log;
    using JaldaRel.Server.Synchronization;
    using JaldaRel.Subscriptions;

    public partial class SyncMainForm
    {
        /// <summary>
        /// Adds a bidirectional sync table for the item's attachment table to the agent's
        /// configuration. If the local database lacks that table, its schema is first built from
        /// the server schema and created locally. The table is reduced to its key columns and
        /// linked to the parent table by a foreign key. Nothing is added when the item has no
        /// attachment. Any exception is only traced, so the method returns normally and the
        /// attachment table is left out of the configuration.
        /// </summary>
        private void PrepareAttachmentsForSynchronization(FTSubscriptionItem subscriptionItem, SyncGroup syncGroup, ServerSyncProvider remoteProvider)
        {
            try
            {
                FTSubscriptionAttachment fileAttachment = subscriptionItem.Attachment;
                if (fileAttachment == null)
                    return;

                string tableName = fileAttachment.TableName;
                // This flag picks the branch: reuse the local table, or build it from the server
                // schema.
                bool tableExists = localProvider.TableExists(tableName);

                // create a new sync table
                SyncTable attachmentSyncTable = new SyncTable(tableName);
                attachmentSyncTable.SyncDirection = SyncDirection.Bidirectional;
                attachmentSyncTable.SyncGroup = syncGroup;

                // create schema on local database and sync table
                if (tableExists)
                {
                    // The local table already exists, so its rows are uploaded and the table is
                    // kept as it is.
                    attachmentSyncTable.CreationOption = TableCreationOption.UploadExistingOrCreateNewTable;
                }
                else
                {
                    // This option is used only by the CreateSchema call below. After that call it
                    // is switched to upload-existing.
                    attachmentSyncTable.CreationOption = TableCreationOption.DropExistingOrCreateNewTable;

                    // get forign key constraint
                    Collection<string> tables = new Collection<string>();
                    tables.Add(subscriptionItem.TableName);
                    tables.Add(tableName);
                    // Both tables are read in one schema, so the parent's primary key and the
                    // attachment's columns can be compared and linked.
                    SyncSchema schema = remoteProvider.GetSchema(tables, null);
                    // The key array is copied into a list, so inserting EntryID below does not
                    // alter the parent schema's own key array.
                    List<string> primaryKeys = new List<string>(schema.Tables[subscriptionItem.TableName].PrimaryKey);
                    SyncSchemaTable attachmentSchemaTable = schema.Tables[tableName];
                    List<string> columns = new List<string>();
                    // Builds the attachment-side column for each parent key column. If the
                    // attachment has a column with the same name, that column is used; otherwise
                    // the item's mapping gives the column name. Example: parent key ID, absent
                    // from the attachment, with Mapping["ID"].ColumnName of ParentID, adds
                    // ParentID.
                    foreach (string key in primaryKeys)
                    {
                        if (attachmentSchemaTable.Columns.Contains(key))
                        {
                            columns.Add(key);
                        }
                        else
                        {
                            FTMappingItem mapping = subscriptionItem.Mapping[key];
                            columns.Add(mapping.ColumnName);
                        }
                    }
                    // EntryID is put at the front of both lists when it is missing. This keeps the
                    // parent and attachment column lists aligned position by position for the
                    // foreign key.
                    if (!primaryKeys.Contains("EntryID"))
                        primaryKeys.Insert(0, "EntryID");
                    if (!columns.Contains("EntryID"))
                        columns.Insert(0, "EntryID");

                    // add entry id column
                    if (!schema.Tables[subscriptionItem.TableName].Columns.Contains("EntryID"))
                    {
                        // The parent schema gets a non-null EntryID string of up to 255 characters
                        // when it has none, so the foreign key has a parent column to point at.
                        SyncSchemaColumn entryColumn = schema.Tables[subscriptionItem.TableName].Columns.Add("EntryID", typeof(string));
                        entryColumn.AllowNull = false;
                        entryColumn.MaxLength = 255;
                    }
                    if (!attachmentSchemaTable.Columns.Contains("EntryID"))
                    {
                        // The attachment schema gets the same EntryID definition, so both ends of
                        // the link have matching types.
                        SyncSchemaColumn attachmentEntryColumn = attachmentSchemaTable.Columns.Add("EntryID", typeof(string));
                        attachmentEntryColumn.AllowNull = false;
                        attachmentEntryColumn.MaxLength = 255;
                    }

                    // The attachment key is its own server key if it has one, otherwise the
                    // mapping's key, followed by the link columns. Example: server key FileName
                    // with link columns EntryID and ParentID gives the key FileName, EntryID,
                    // ParentID.
                    List<string> attachmentPrimaryKey = new List<string>();
                    if (attachmentSchemaTable.PrimaryKey != null && attachmentSchemaTable.PrimaryKey.Length != 0)
                        attachmentPrimaryKey.AddRange(attachmentSchemaTable.PrimaryKey);
                    else if (fileAttachment.Mapping.PrimaryKey != null && fileAttachment.Mapping.PrimaryKey.Length != 0)
                        attachmentPrimaryKey.AddRange(fileAttachment.Mapping.PrimaryKey);
                    attachmentPrimaryKey.AddRange(columns);
                    attachmentSchemaTable.PrimaryKey = attachmentPrimaryKey.ToArray();
                    // The constraint is named parent table, underscore, attachment table. It pairs
                    // the parent key columns with the attachment link columns in list order.
                    attachmentSchemaTable.ForeignKeys.Add(subscriptionItem.TableName + "_" + tableName,
                        subscriptionItem.TableName, primaryKeys.ToArray(), tableName, columns.ToArray());

                    // keep only key columns in the attachment table
                    List<string> keptColumns = new List<string>(attachmentSchemaTable.PrimaryKey);
                    keptColumns.AddRange(columns);
                    // Walks backwards so that removing a column does not shift the indexes of
                    // columns not yet visited.
                    for (int index = attachmentSchemaTable.Columns.Count - 1; index >= 0; index--)
                    {
                        SyncSchemaColumn column = attachmentSchemaTable.Columns[index];
                        if (!keptColumns.Contains(column.ColumnName))
                            attachmentSchemaTable.Columns.Remove(column.ColumnName);
                    }
                    // Creates the local table with the drop-or-create option. The option is then
                    // switched to upload-existing, so the agent keeps the freshly created table
                    // instead of dropping it again.
                    localProvider.CreateSchema(attachmentSyncTable, schema);
                    attachmentSyncTable.CreationOption = TableCreationOption.UploadExistingOrCreateNewTable;
                }
                // Both branches end here, so every attachment that reaches this point gets exactly
                // one sync table added.
                syncAgent.Configuration.SyncTables.Add(attachmentSyncTable);
            }
            catch (Exception ex)
            {
                // The error is only written to the trace output; the caller gets no signal of it.
                Trace.WriteLine("PrepareAttachmentForSynchronization: " + ex.Message);
            }
        }

        /// <summary>
        /// Reports progress while local client changes are analysed. A call from another thread is
        /// re-raised through Invoke, which blocks that thread until the UI has handled it. A
        /// pending agent cancel is passed back through e.Cancel. Events with a zero row count are
        /// ignored.
        /// </summary>
        private void ChangeTracking_ChangeTrackingProgress(object sender, FTChangeTrackingEventArgs e)
        {
            if (this.InvokeRequired)
            {
                EventHandler<FTChangeTrackingEventArgs> handler = new EventHandler<FTChangeTrackingEventArgs>(ChangeTracking_ChangeTrackingProgress);
                this.Invoke(handler, new object[] { sender, e });
                return;
            }

            if (syncAgent.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            if (e.RowCount != 0)
            {
                string message = null;
                // Only the delete, insert and update stages get a message. Any other stage leaves
                // the message null, and SetProgress then skips text formatting but still moves the
                // progress bar.
                switch (e.TrackingStage)
                {
                    case FTChangeTrackingStage.ProcessingDeletes:
                        message = Properties.Resources.progressAnalyzingClientDeletes;
                        break;
                    case FTChangeTrackingStage.ProcessingInserts:
                        message = Properties.Resources.progressAnalyzingClientInserts;
                        break;
                    case FTChangeTrackingStage.ProcessingUpdates:
                        message = Properties.Resources.progressAnalyzingClientUpdates;
                        break;
                }
                SetProgress(message, e.RowIndex, e.RowCount, e.SubscriptionItem.FolderID);
            }
        }

        /// <summary>
        /// Raised by the agent's worker and re-run on the UI thread through Invoke. It chooses and
        /// prepares the item to sync and passes the parameters on through e.Result. A null result
        /// with e.Cancel false means nothing was left to start. A null argument returns at once,
        /// before the tray animation starts.
        /// </summary>
        private void SyncAgent_DoWork(object sender, DoWorkEventArgs e)
        {
            if (e.Argument == null)
                return;

            if (this.InvokeRequired)
            {
                EventHandler<DoWorkEventArgs> handler = new EventHandler<DoWorkEventArgs>(SyncAgent_DoWork);
                this.Invoke(handler, new object[] { sender, e });
                return;
            }

            // The animation starts before the cancel check. It is stopped in RunWorkerCompleted
            // whichever way this method exits.
            StartTrayAnimation();

            if (syncAgent.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            bool checkGold = true;
            try
            {
                FTSyncParameters syncParameters = e.Argument as FTSyncParameters;
                if (syncParameters == null)
                    return;

                FTLicense.LicenseType licenseType = FTLicense.LicenseType.Undefined;
                if (checkGold)
                {
                    // Asks for a license provider scoped to all folders. If none can be created,
                    // the whole run is cancelled with no result.
                    using (IFTClientLicenseProvider clientLicenseProvider = CreateClientLicenseProvider(null, "", FTSyncOption.AllFolders))
                    {
                        if (clientLicenseProvider == null)
                        {
                            e.Cancel = true;
                            e.Result = null;
                            return;
                        }
                        // The license type is passed by reference to every
                        // PrepareForSynchronization call below, so one item's check can change
                        // what the next item sees.
                        licenseType = clientLicenseProvider.GetProfessionalPrivate;
                    }
                }

                bool isLicenseOK = false;
                // Clears cancel flags left over from an earlier stop, so the new run is not
                // cancelled at its first progress event.
                localProvider.CancellationPending = false;
                if (syncAgent.RemoteProvider is FTDbServerSyncProvider)
                    ((FTDbServerSyncProvider)syncAgent.RemoteProvider).CancellationPending = false;
                switch (syncParameters.SyncOption)
                {
                    case FTSyncOption.SingleFolder:
                    case FTSyncOption.Scheduled:
                        {
                            FTSubscriptionItem subscriptionItem = syncParameters.SubscriptionItem;
                            // A scheduled run of a disabled item is cancelled without preparing
                            // it.
                            if (syncParameters.SyncOption == FTSyncOption.Scheduled && !subscriptionItem.Enabled)
                            {
                                e.Cancel = true;
                                e.Result = null;
                                return;
                            }
                            folderList.SynchFolderID = subscriptionItem.FolderID;
                            folderList.SetProgress(syncParameters.SubscriptionItemID, "");
                            // When PrepareForSynchronization returns false, isLicenseOK becomes
                            // true and the item is skipped. The run is cancelled and the item is
                            // marked Synchronized so later passes do not select it again.
                            isLicenseOK = !PrepareForSynchronization(subscriptionItem, syncParameters.SyncOption,
                                ref licenseType, checkGold);
                            if (isLicenseOK)
                            {
                                e.Cancel = true;
                                e.Result = null;
                                subscriptionItem.Synchronized = true;
                                return;
                            }
                            // start a new synchronization
                            btnSync.Enabled = false;
                            btnStop.Enabled = true;
                            statusText.Text = Properties.Resources.progressSynchronizing + subscriptionItem.DisplayText;
                            // Returning the parameters as the result lets RunWorkerCompleted and
                            // the agent know which folder this run belongs to.
                            syncParameters.SubscriptionItemID = subscriptionItem.FolderID;
                            e.Cancel = false;
                            e.Result = syncParameters;
                            return;
                        }
                    case FTSyncOption.FolderGroup:
                        {
                            // Walks the named subscription's items in order. Already synchronized
                            // items are skipped. Items that fail preparation are marked done and
                            // show a cancelled status, and the loop moves on. The first item that
                            // prepares successfully is returned.
                            FTSubscription subscription = subscriptions[syncParameters.SubscriptionName];
                            foreach (FTSubscriptionItem subscriptionItem in subscription.SubItems)
                            {
                                if (subscriptionItem.Synchronized)
                                    continue;

                                folderList.SetProgress(subscriptionItem.FolderID, "");
                                isLicenseOK = !PrepareForSynchronization(subscriptionItem, syncParameters.SyncOption,
                                    ref licenseType, checkGold);

                                if (isLicenseOK)
                                {
                                    e.Cancel = true;
                                    e.Result = null;
                                    subscriptionItem.Synchronized = true;
                                    // An exception without an inner exception is dropped here. One
                                    // that carries a cause is kept for RunWorkerCompleted to
                                    // report.
                                    if (syncAgent.FTException != null && syncAgent.FTException.InnerException == null)
                                        syncAgent.FTException = null;
                                    folderList.SetProgress(subscriptionItem.FolderID, Properties.Resources.progressSynchronizationCancelled);
                                    statusText.Text = Properties.Resources.progressSynchronizationCancelled;
                                }
                                else
                                {
                                    // start a new synchronization
                                    btnSync.Enabled = false;
                                    btnStop.Enabled = true;
                                    statusText.Text = Properties.Resources.progressSynchronizing + subscriptionItem.DisplayText;
                                    syncParameters.SubscriptionItemID = subscriptionItem.FolderID;
                                    syncParameters.SubscriptionItem = subscriptionItem;
                                    e.Cancel = false;
                                    e.Result = syncParameters;
                                    return;
                                }
                            }
                            // Reached only when no item in the group is left to start. e.Cancel is
                            // reset to false even if a skipped item set it to true.
                            e.Cancel = false;
                            e.Result = null;
                            break;
                        }
                    case FTSyncOption.AllFolders:
                        {
                            // Same selection as the group case, but over every enabled
                            // subscription and only its enabled items.
                            foreach (FTSubscription subscription in subscriptions.Values)
                            {
                                if (!subscription.Enabled)
                                    continue;

                                foreach (FTSubscriptionItem subscriptionItem in subscription.SubItems)
                                {
                                    if (!subscriptionItem.Enabled || subscriptionItem.Synchronized)
                                        continue;

                                    folderList.SetProgress(subscriptionItem.FolderID, "");
                                    isLicenseOK = !PrepareForSynchronization(subscriptionItem, syncParameters.SyncOption,
                                        ref licenseType, checkGold);

                                    if (isLicenseOK)
                                    {
                                        e.Cancel = true;
                                        e.Result = null;
                                        subscriptionItem.Synchronized = true;
                                        if (syncAgent.FTException != null && syncAgent.FTException.InnerException == null)
                                            syncAgent.FTException = null;
                                        folderList.SetProgress(subscriptionItem.FolderID, Properties.Resources.progressSynchronizationCancelled);
                                        statusText.Text = Properties.Resources.progressSynchronizationCancelled;
                                    }
                                    else
                                    {
                                        // start a new synchronization
                                        btnSync.Enabled = false;
                                        btnStop.Enabled = true;
                                        statusText.Text = Properties.Resources.progressSynchronizing + subscriptionItem.DisplayText;
                                        syncParameters.SubscriptionItemID = subscriptionItem.FolderID;
                                        syncParameters.SubscriptionItem = subscriptionItem;
                                        e.Cancel = false;
                                        e.Result = syncParameters;
                                        return;
                                    }
                                }
                                // After a subscription's items are exhausted, its exception is
                                // cleared. A ProfessionalPrivate license type is reset to
                                // Undefined so the next subscription starts from Undefined.
                                syncAgent.FTException = null;
                                if (checkGold && licenseType == FTLicense.LicenseType.ProfessionalPrivate)
                                    licenseType = FTLicense.LicenseType.Undefined;
                            }
                            e.Cancel = false;
                            e.Result = null;
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Any failure cancels the run and records a Failed state, with the original
                // exception kept as the inner one. RunWorkerCompleted reports both.
                e.Cancel = true;
                syncAgent.FTException = new FTException(Properties.Resources.progressSynchronizationFailed, ex);
                syncAgent.FTSyncState = FTSyncState.Failed;
            }
        }

        /// <summary>
        /// Worker progress is not shown here; progress comes from the provider events below.
        /// </summary>
        private void SyncAgent_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Runs after each item's synchronization. It restores the buttons and tray, marks the
        /// current item Synchronized, and reports the outcome according to FTSyncState. It then
        /// runs any pending action and chains to the next unsynchronized item. If nothing is
        /// chained, it checks for a forced restart, then either shows the offline icon or starts a
        /// new scheduled run.
        /// </summary>
        private void SyncAgent_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                EventHandler<RunWorkerCompletedEventArgs> handler = new EventHandler<RunWorkerCompletedEventArgs>(SyncAgent_RunWorkerCompleted);
                this.Invoke(handler, new object[] { sender, e });
                return;
            }

            localProvider.CloseOutlookSession();
            StopTrayAnimation();
            if (trayIcon.Visible)
                trayIcon.Text = thisText;
            EnableSyncButton(subscriptions != null && subscriptions.Count > 0);
            btnStop.Enabled = false;
            firstSynchronization = false;
            // Collecting and waiting for finalizers after closing the Outlook session makes
            // released objects finalize before the next item starts.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            FTSubscriptionItem subscriptionItem = localProvider.SubscriptionItem;
            if (subscriptionItem != null) // null while no folder was prepared yet (all disabled, or stopped at once)
                subscriptionItem.Synchronized = true;
            // With no current item the folder ID is 0. Each use of listItem below is guarded for a
            // null result.
            int itemFolderID = subscriptionItem == null ? 0 : subscriptionItem.FolderID;
            FTListViewItem listItem = folderList.GetItem(itemFolderID);

            switch (syncAgent.FTSyncState)
            {
                case FTSyncState.Cancelled:
                case FTSyncState.Failed:
                    {
                        string progressText = "";
                        if (syncAgent.FTSyncState == FTSyncState.Cancelled)
                            progressText = Properties.Resources.progressSynchronizationCancelled;
                        if (syncAgent.FTSyncState == FTSyncState.Failed)
                            progressText = Properties.Resources.progressSynchronizationFailed;

                        string errorMessage = null;
                        if (syncAgent.FTException != null)
                            errorMessage = syncAgent.FTException.Message;

                        if (listItem != null)
                        {
                            listItem.SetProgress(progressText);
                            listItem.ShowProgressBar = false;
                            listItem.ToolTipText = errorMessage;
                        }

                        // A balloon is shown only for failures outside scheduled runs. If the
                        // message is just the generic failure text, the inner exception's message
                        // is shown instead, because it says what actually went wrong.
                        FTSyncParameters syncParameters = syncAgent.Argument as FTSyncParameters;
                        if (syncAgent.FTSyncState == FTSyncState.Failed && syncParameters != null
                            && syncParameters.SyncOption != FTSyncOption.Scheduled)
                        {
                            string balloonMessage = errorMessage;
                            if (balloonMessage == Properties.Resources.progressSynchronizationFailed
                                && syncAgent.FTException.InnerException != null)
                                balloonMessage = syncAgent.FTException.InnerException.Message;
                            ShowBalloonError(Properties.Resources.txtBalloonTitleSyncFailed,
                                string.Format(Properties.Resources.txtBalloonBodySyncFailed, subscriptionItem.FolderName),
                                balloonMessage);
                        }

                        statusText.Text = progressText;
                        if (syncAgent.FTSyncState == FTSyncState.Failed && trayIcon.Visible)
                        {
                            // The old icon is disposed before it is replaced, so its handle is
                            // released.
                            trayIcon.Icon.Dispose();
                            trayIcon.Icon = ResourceTrayAnimation.SyncFailed;
                        }

                        // Both messages are logged and the exception is cleared, so the same error
                        // is not reported again for the next item.
                        if (syncAgent.FTException != null)
                        {
                            FTLog.Error(syncAgent.FTException.Message);
                            if (syncAgent.FTException.InnerException != null)
                                FTLog.Error(syncAgent.FTException.InnerException.Message);
                            syncAgent.FTException = null;
                        }
                        break;
                    }
                // Stop returns right after running the pending action. It does not chain to
                // another item, check for a restart or start a scheduled run.
                case FTSyncState.Stopped:
                    statusText.Text = Properties.Resources.progressSynchronizationStopped;
                    if (listItem != null)
                    {
                        listItem.SetProgress(Properties.Resources.progressSynchronizationStopped);
                        listItem.ShowProgressBar = false;
                        listItem.ToolTipText = "";
                    }
                    // The action stored while waiting for the stop runs synchronously on this
                    // thread. It is then cleared so it cannot run twice.
                    if (pendingAction != null) // the action that waited for the stop
                        this.Invoke(pendingAction, new object[] { pendingActionArgs });
                    pendingAction = null;
                    pendingActionArgs = null;
                    return;
                // No state shows nothing, but still goes on to chaining below.
                case FTSyncState.No:
                    break;
                case FTSyncState.Succeeded:
                default:
                    if (listItem != null)
                    {
                        listItem.SetProgress(Properties.Resources.progressSynchronized);
                        listItem.ShowProgressBar = false;
                        listItem.ToolTipText = "";
                    }
                    statusText.Text = Properties.Resources.progressSynchronized;
                    // A run that finished uncancelled with a result marks its item's table as
                    // initialized in the local database.
                    if (!e.Cancelled)
                    {
                        FTSyncParameters resultParameters = e.Result as FTSyncParameters;
                        if (e.Result != null)
                            localProvider.SetSyncInitialized(resultParameters.SubscriptionItem.TableName, true,
                                localProvider.Connection as SqlCeConnection, null);
                    }
                    break;
            }

            // Other states run their pending action here; the Stopped case has already returned.
            syncAgent.FTException = null;
            if (pendingAction != null)
            {
                this.Invoke(pendingAction, new object[] { pendingActionArgs });
                pendingAction = null;
                pendingActionArgs = null;
            }

            // Chaining is skipped only when the worker was cancelled and the state is neither
            // Cancelled nor Failed. Example: e.Cancelled true with state Succeeded goes straight
            // to the restart check.
            if (!e.Cancelled || syncAgent.FTSyncState == FTSyncState.Cancelled || syncAgent.FTSyncState == FTSyncState.Failed)
            {
                // The agent's argument is the same parameters object DoWork filled in. It is
                // reused and pointed at the next item.
                FTSyncParameters nextParameters = syncAgent.Argument as FTSyncParameters;
                if (nextParameters != null)
                {
                    switch (nextParameters.SyncOption)
                    {
                        // Single-folder and scheduled runs cover one item, so they are not
                        // chained.
                        case FTSyncOption.SingleFolder:
                        case FTSyncOption.Scheduled:
                            break;
                        case FTSyncOption.FolderGroup:
                            {
                                FTSubscription subscription = subscriptions[nextParameters.SubscriptionName];
                                // Restarts the agent on the group's first item not yet
                                // synchronized. Returning here leaves the restart and scheduling
                                // steps to the completion of that run.
                                foreach (FTSubscriptionItem item in subscription.SubItems)
                                {
                                    if (!item.Synchronized)
                                    {
                                        nextParameters.SubscriptionItemID = item.FolderID;
                                        nextParameters.SubscriptionItem = item;
                                        syncAgent.StartSynchronization(nextParameters);
                                        return;
                                    }
                                }
                                break;
                            }
                        case FTSyncOption.AllFolders:
                            // Same chaining over enabled subscriptions and their enabled items,
                            // matching the selection rules in DoWork.
                            foreach (FTSubscription subscription in subscriptions.Values)
                            {
                                if (!subscription.Enabled)
                                    continue;
                                foreach (FTSubscriptionItem item in subscription.SubItems)
                                {
                                    if (item.Enabled && !item.Synchronized)
                                    {
                                        nextParameters.SubscriptionItemID = item.FolderID;
                                        nextParameters.SubscriptionItem = item;
                                        syncAgent.StartSynchronization(nextParameters);
                                        return;
                                    }
                                }
                            }
                            break;
                    }
                }
            }

            // Reached only when no item was chained, so a restart never interrupts a run in
            // progress.
            if (GetForceRestart())
            {
                ExitApplication();
                Application.Restart();
                return;
            }

            // Offline mode only changes the tray icon and text and starts nothing. Otherwise the
            // agent is started again with new scheduled parameters.
            if (FTSettings.Offline)
            {
                if (trayIcon.Visible)
                {
                    trayIcon.Icon.Dispose();
                    trayIcon.Icon = ResourceTrayAnimation.disable;
                    trayIcon.Text = thisText + ": Offline";
                }
            }
            else
            {
                FTSyncParameters checkoutParameters = new FTSyncParameters(0, FTSyncOption.Scheduled);
                syncAgent.StartSynchronization(checkoutParameters);
            }
        }

        /// <summary>
        /// Returns true only when forced restart is enabled and this process's memory usage exceeds
        /// the configured threshold. Any error while checking is logged and gives false.
        /// </summary>
        private bool GetForceRestart()
        {
            bool forceRestart = false;
            try
            {
                if (FTSettings.ForceRestartEnabled)
                {
                    // The process object is disposed after the memory reading.
                    using (Process currentProcess = Process.GetCurrentProcess())
                    {
                        if (FTSystemMemory.GetMemoryUsage(currentProcess) > FTSettings.ThresholdForRestart)
                            forceRestart = true;
                    }
                }
            }
            catch (Exception ex)
            {
                FTLog.Error(ex.Message);
            }
            return forceRestart;
        }

        /// <summary>
        /// Disables every item of the subscription, shows the license-not-found message for each
        /// and greys its list entry. The subscription is then flagged as changed.
        /// </summary>
        private void DisableSubscription(FTSubscription subscription)
        {
            foreach (FTSubscriptionItem subscriptionItem in subscription.SubItems)
            {
                subscriptionItem.Enabled = false;
                if (!subscriptionItem.Enabled)
                {
                    folderList.SetProgress(subscriptionItem.FolderID, Properties.Resources.msgLicenseNotFound);
                    folderList.GetItem(subscriptionItem.FolderID).ForeColor = Color.Gray;
                }
            }
            subscription.Changed = true;
        }

        /// <summary>
        /// Supplies the schema the local provider asks for from the remote provider. This works
        /// only when the remote provider is a ServerSyncProvider; otherwise e.Schema is left as it
        /// was.
        /// </summary>
        private void LocalProvider_GettingSchema(object sender, FTGettingSchemaEventArgs e)
        {
            if (syncAgent.RemoteProvider is ServerSyncProvider)
                e.Schema = ((ServerSyncProvider)syncAgent.RemoteProvider).GetSchema(e.TableNames, e.Session);
        }

        /// <summary>
        /// Reports server changes being applied locally. totalRowCount only grows, keeping the
        /// largest row count seen. The position is currentRowCount plus the event's row index,
        /// capped at the total. Example: 100 plus 30 against a total of 120 shows 120 of 120.
        /// </summary>
        private void LocalProvider_ApplyingServerChanges(object sender, FTFolderProgressEventArgs e)
        {
            if (this.InvokeRequired)
            {
                EventHandler<FTFolderProgressEventArgs> handler = new EventHandler<FTFolderProgressEventArgs>(LocalProvider_ApplyingServerChanges);
                this.Invoke(handler, new object[] { sender, e });
                return;
            }

            if (syncAgent.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            int rowIndex = e.RowIndex;
            int rowCount = e.RowCount;
            if (totalRowCount < rowCount)
                totalRowCount = rowCount;
            FTSubscriptionItem subscriptionItem = e.SubscriptionItem;
            if (rowCount != 0)
            {
                int currentRow = currentRowCount + rowIndex;
                if (currentRow > totalRowCount)
                    currentRow = totalRowCount;
                SetProgress(Properties.Resources.progressApplyingServerChanges, currentRow, totalRowCount, subscriptionItem.FolderID);
            }
        }

        /// <summary>
        /// Reports Outlook items being read. The event's own index and count are used directly,
        /// with no running offset.
        /// </summary>
        private void LocalProvider_GettingOutlookItems(object sender, FTFolderProgressEventArgs e)
        {
            if (this.InvokeRequired)
            {
                EventHandler<FTFolderProgressEventArgs> handler = new EventHandler<FTFolderProgressEventArgs>(LocalProvider_GettingOutlookItems);
                this.Invoke(handler, new object[] { sender, e });
                return;
            }

            if (syncAgent.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            int rowIndex = e.RowIndex;
            int rowCount = e.RowCount;
            FTSubscriptionItem subscriptionItem = e.SubscriptionItem;
            if (rowCount != 0)
                SetProgress(Properties.Resources.progressGettingClientChanges, rowIndex, rowCount, subscriptionItem.FolderID);
        }

        /// <summary>
        /// Local sync progress is not shown; the remote provider's events carry it instead.
        /// </summary>
        private void LocalProvider_SyncProgress(object sender, SyncProgressEventArgs e)
        {
        }

        /// <summary>
        /// Only pumps the message loop, so the window keeps repainting while changes are applied.
        /// </summary>
        private void LocalProvider_ChangesApplied(object sender, ChangesAppliedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                EventHandler<ChangesAppliedEventArgs> handler = new EventHandler<ChangesAppliedEventArgs>(LocalProvider_ChangesApplied);
                this.Invoke(handler, new object[] { sender, e });
                return;
            }

            Application.DoEvents();
        }

        /// <summary>
        /// Reports remote-side progress. The sender must implement IFTDbServerSyncProvider, because
        /// its RowCount becomes the total. Apply and get stages get a message only when their
        /// matching change count is above zero. Download and upload always get one. Any other stage
        /// leaves the message null and skips SetProgress.
        /// </summary>
        private void RemoteProvider_SyncProgress(object sender, SyncProgressEventArgs e)
        {
            if (this.InvokeRequired)
            {
                EventHandler<SyncProgressEventArgs> handler = new EventHandler<SyncProgressEventArgs>(RemoteProvider_SyncProgress);
                this.Invoke(handler, new object[] { sender, e });
                return;
            }

            if (e.TableProgress.TotalChanges != 0)
            {
                totalRowCount = ((IFTDbServerSyncProvider)sender).RowCount;
                int currentRow = currentRowCount + e.TableProgress.RowIndex;
                string message = null;
                if (e.SyncStage == SyncStage.ApplyingDeletes && e.TableProgress.Deletes > 0)
                    message = Properties.Resources.progressApplyingServerDeletes;
                else if (e.SyncStage == SyncStage.ApplyingInserts && e.TableProgress.Inserts > 0)
                    message = Properties.Resources.progressApplyingServerInserts;
                else if (e.SyncStage == SyncStage.ApplyingUpdates && e.TableProgress.Updates > 0)
                    message = Properties.Resources.progressApplyingServerUpdates;
                else if (e.SyncStage == SyncStage.GettingDeletes && e.TableProgress.Deletes > 0)
                    message = Properties.Resources.progressGettingServerDeletes;
                else if (e.SyncStage == SyncStage.GettingInserts && e.TableProgress.Inserts > 0)
                    message = Properties.Resources.progressGettingServerInserts;
                else if (e.SyncStage == SyncStage.GettingUpdates && e.TableProgress.Updates > 0)
                    message = Properties.Resources.progressGettingServerUpdates;
                else if (e.SyncStage == SyncStage.DownloadingChanges)
                    message = Properties.Resources.progressDownloadingServerChanges;
                else if (e.SyncStage == SyncStage.UploadingChanges)
                    message = Properties.Resources.progressUploadingClientChanges;

                if (message != null)
                    SetProgress(message, currentRow, totalRowCount, localProvider.SubscriptionItem.FolderID);
            }
        }

        /// <summary>
        /// The parameters hide the fields of the same names, so clamping here changes only the
        /// local values. Clamping and formatting happen only when there is a message. The message
        /// format takes a separator as {0} (a tab on Vista, a space otherwise) and the percentage
        /// as {1}. Integer division rounds down: 45 of 200 gives 22%.
        /// </summary>
        private void SetProgress(string message, int currentRowCount, int totalRowCount, int folderID)
        {
            if (!string.IsNullOrEmpty(message))
            {
                if (currentRowCount > totalRowCount)
                    currentRowCount = totalRowCount;
                int percent = 0;
                if (totalRowCount != 0)
                    percent = 100 * currentRowCount / totalRowCount;
                if (FTSettings.IsVistaOS)
                    message = string.Format(message, "\t", percent.ToString() + "%");
                else
                    message = string.Format(message, " ", percent.ToString() + "%");
            }
            folderList.SetProgress(folderID, message, currentRowCount, totalRowCount);
            folderList.Refresh();
            SetStatus(currentRowCount, totalRowCount);
            // Pumping messages and then sleeping for the monitor's delay slows the sync loop on
            // every progress event, giving the UI time to repaint.
            Application.DoEvents();
            Thread.Sleep(FTSystemTimeMonitor.Delay);
        }

        /// <summary>
        /// Builds one status string with the current item's name and a percentage from 1 upward; 0%
        /// adds no suffix. The status bar keeps the last 40 characters behind an ellipsis unless
        /// the folder list is shown. Any exception, such as no current subscription item, leaves
        /// the displays unchanged.
        /// </summary>
        private void SetStatus(int currentRowCount, int totalRowCount)
        {
            try
            {
                int percent = 0;
                if (totalRowCount != 0)
                    percent = 100 * currentRowCount / totalRowCount;
                string status = Properties.Resources.progressSynchronizing + localProvider.SubscriptionItem.DisplayText;
                if (percent != 0)
                    status += string.Format("... {0}%", percent);

                if (mnuShowFolderList.Checked || status.Length <= 40)
                    statusText.Text = status;
                else
                    statusText.Text = "..." + status.Substring(status.Length - 40);

                if (trayIcon.Visible)
                {
                    // NotifyIcon text is limited to 63 characters. Longer text becomes an ellipsis
                    // plus the last 60 characters, exactly 63.
                    if (status.Length < 64)
                        trayIcon.Text = status;
                    else
                        trayIcon.Text = "..." + status.Substring(status.Length - 60);
                }

                // The window title shows the percentage only while minimized and above zero;
                // otherwise it goes back to the plain title.
                if (percent == 0 || WindowState != FormWindowState.Minimized)
                    this.Text = thisText;
                else
                    this.Text = string.Format("{0}... {1}%", thisText, percent);
            }
            catch
            {
            }
        }
    }
}
