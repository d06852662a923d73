/*
 * Relays each Sync Framework server call to a web service and maps the data both ways. Every call
 * converts the framework's group metadata, the session and the held subscription item into the
 * service's own types, sends them, then converts the reply back into framework types. GetChanges
 * also copies the returned anchors, row count, client and originator ids and parameters back onto
 * the caller's objects and raises SyncProgress, while ApplyChanges raises ChangesApplied.
 * AuthenticateUser runs before syncing: it tries the service twice, then, for Database-mode
 * subscriptions, falls back to a saved credentials file or a login dialog and sets network
 * credentials on the service proxy.
 */
namespace DraraNia
{
    #region Using Directives

    using System;
    using System.Data;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Windows.Forms;
    using System.Threading;
    using System.Net;
    using JaldaRel.Configuration;
    using JaldaRel.Exceptions;
    using JaldaRel.Interfaces.Synchronization;
    using JaldaRel.Server.Authentication;
    using JaldaRel.Server.Synchronization;
    using JaldaRel.Subscriptions;
    using JaldaRel.SubscriptionProviders;
    using Microsoft.Synchronization;
    using Microsoft.Synchronization.Data;
    using JaldaRel.Client.Synchronization;
    using JaldaRel.Client.Licensing;

    #endregion

    /// <summary>
    /// The proxy class used by the clients to call the rapper web service.
    /// </summary>
    public class FTDbServerSyncProviderProxy : ServerSyncProviderProxy, IFTDbServerSyncProvider
    {

        /// <summary>
        /// Client-side subscription settings. GetSubscriptionItem builds a new service-side copy
        /// from them on every call, so a change made here, such as UserName during authentication,
        /// reaches every later request.
        /// </summary>
        private FTSubscriptionItem subscriptionItem;                                            //! Jaldarel subscription item
        /// <summary>
        /// The same web service object is handed to the base class. Credentials that
        /// AuthenticateUser sets on it stay in place for every later call made through it.
        /// </summary>
        private FTDbServerSyncProviderService.FTDbServerSyncProviderService serviceProxy;       //! Jaldarel sync provider
        /// <summary>
        /// Decides whether messages and the login dialog may appear. In Scheduled mode
        /// AuthenticateUser never shows any user interface and returns null where it would
        /// otherwise ask.
        /// </summary>
        private FTSyncOption syncOption;                                                        //! Jaldarel sync option
        /// <summary>
        /// Set by StopSynchronization or by the property setter. This class only stores the flag;
        /// callers read it through CancellationPending.
        /// </summary>
        private bool cancellationPending;
        /// <summary>
        /// Row count from the most recent GetChanges reply. It stays zero until GetChanges has run
        /// once.
        /// </summary>
        private int rowCount;
        /// <summary>
        /// Held only for the BatchSize property. Requests send the subscription item's own
        /// BatchSize instead of this value.
        /// </summary>
        private int batchSize;

        /// <summary>
        /// Jaldarel client constructor(SyncAgent).
        /// </summary>
        /// <param name="serviceProxy"> The jaldarel service proxy </param>
        /// <param name="subscriptionItem"> The jaldarel subscription item </param>
        /// <param name="syncOption"> The jaldarel sync option </param>
        public FTDbServerSyncProviderProxy(FTDbServerSyncProviderService.FTDbServerSyncProviderService serviceProxy, FTSubscriptionItem subscriptionItem, FTSyncOption syncOption)
            : base(serviceProxy)
        {
            // Server constructor.
            this.serviceProxy = serviceProxy;
            this.subscriptionItem = subscriptionItem;
            this.syncOption = syncOption;
        }

        /// <summary>
        /// The client checks this property.
        /// </summary>
        public bool CancellationPending
        {
            get { return this.cancellationPending; }

            set { this.cancellationPending = value; }
        }

        /// <summary>
        /// Returns the number of rows that are changed.
        /// </summary>
        public int RowCount
        {
            get { return this.rowCount; }
        }

        /// <summary>
        /// To make the client create array.
        /// </summary>
        public int BatchSize
        {
            get
            {
                return this.batchSize;
            }

            set
            {
                this.batchSize = value;
            }
        }

        /// <summary>
        /// Backing delegate for ChangesApplied. The explicit add and remove accessors combine
        /// handlers into it, so ApplyChanges can test it for null and invoke it directly.
        /// </summary>
        private EventHandler<ChangesAppliedEventArgs> changesAppliedHandler;
        /// <summary>
        /// Occurs after the current batch of changes is applied and before starting the next batch.
        /// </summary>
        public event EventHandler<ChangesAppliedEventArgs> ChangesApplied { add { changesAppliedHandler = (EventHandler<ChangesAppliedEventArgs>)Delegate.Combine(changesAppliedHandler, value); } remove { changesAppliedHandler = (EventHandler<ChangesAppliedEventArgs>)Delegate.Remove(changesAppliedHandler, value); } }

        /// <summary>
        /// Backing delegate for SyncProgress, filled the same way. GetChanges raises it only when
        /// at least one handler is attached.
        /// </summary>
        private EventHandler<SyncProgressEventArgs> syncProgressHandler;

        /// <summary>
        /// Occurs when there is some progress on the provider.
        /// </summary>
        public event EventHandler<SyncProgressEventArgs> SyncProgress { add { syncProgressHandler = (EventHandler<SyncProgressEventArgs>)Delegate.Combine(syncProgressHandler, value); } remove { syncProgressHandler = (EventHandler<SyncProgressEventArgs>)Delegate.Remove(syncProgressHandler, value); } }

        /// <summary>
        /// First authentication performed prior to sync operation.
        /// </summary>
        /// <param name="password">User password</param>
        /// <returns>Context object: FTSubscriptionItem, DbCredentials or ApplicationException in case of error.</returns>
        public object AuthenticateUser(string password)
        {
            // Converted once, so both attempts send the same service-side item. This local shadows
            // the field of the same name; the final credentialed call converts the field again, so
            // a UserName set further down reaches it.
            FTDbServerSyncProviderService.FTSubscriptionItem subscriptionItem = this.GetSubscriptionItem(this.subscriptionItem);
            // The first call's exception is swallowed by the empty catch. The block after it runs
            // only when that call threw, because a successful call returns at once.
            try
            {
                return serviceProxy.AuthenticateUser(password, subscriptionItem);
            }
            catch (Exception) { }
            {
                // Second attempt
                try
                {
                    // Blocks the calling thread for one second before the single retry. If the
                    // retry also fails, control moves on to the credential fallback below.
                    Thread.Sleep(1000);
                    return serviceProxy.AuthenticateUser(password, subscriptionItem);
                }
                catch (Exception)
                {
                    // We dont need to ask user to authenticate through database
                    if (this.subscriptionItem.WebServiceAuthentication != FTAuthenticationMode.Database) return null;

                    // Web service authentication by user credentials in the subscription file.
                    string dataFile = string.Format("UserCredentials_{0}.data", this.subscriptionItem.Name);
                    // Spaces and colons are stripped from the file name. For a subscription named
                    // "Sales: North" the format gives "UserCredentials_Sales: North.data", which
                    // becomes "UserCredentials_SalesNorth.data".
                    dataFile = dataFile.Replace(" ", string.Empty).Replace(":", string.Empty);
                    // The same path is used to read saved credentials and to save them when the
                    // user ticks RememberMe.
                    string dataPath = FTSettings.GetSubscriptionsPath(dataFile);
                    string[] userArray;
                    // Assigned separately in each branch; both go on to use them to build a network
                    // credential. The domain stays null for a stored user name without one.
                    string userName, domain = null;

                    // Looking for credentials data file
                    if (File.Exists(dataPath))
                    {
                        // Credential data file is present, read the user credentials from it.
                        // This only option for Incremental and integrated file sync.
                        try
                        {
                            // The authentication object is disposed once the file has been read.
                            // Any failure while reading or decrypting falls to the catch below.
                            using (FTAuthentication authentication = new FTAuthentication())
                            {
                                // The credentials object is bound to the file path. After Decrypt,
                                // the code reads UserName and Password from it.
                                FTCredentials credentials = new FTCredentials(dataPath);
                                authentication.Decrypt(credentials);
                                userName = credentials.UserName;
                                // Overwrites the password argument with the stored password.
                                password = credentials.Password;
                                // The full stored name, including any domain prefix, is saved on
                                // the subscription item before it is split.
                                this.subscriptionItem.UserName = userName;

                                // Check if domain is present within the user name.
                                if (userName.Contains("\\"))
                                {
                                    // Splitting "CORP\jdoe" on the backslash gives domain "CORP"
                                    // and user "jdoe". If there are more backslashes, only the
                                    // first two parts are kept.
                                    userArray = userName.Split('\\');
                                    domain = userArray[0];
                                    userName = userArray[1];
                                }

                                credentials = null;
                            }
                        }
                        catch (Exception)
                        {
                            // Credential file could not be read, user needs to enter it manually
                            if (this.syncOption != FTSyncOption.Scheduled)
                            {
                                // Shown only when a user can answer it. In Scheduled mode the
                                // failure is silent.
                                MessageBox.Show(Properties.Resources.msgUserNotAuthenticated);
                            }
                            // Null tells the caller that authentication did not succeed.
                            return null;
                        }
                    }
                    else if (this.syncOption == FTSyncOption.Scheduled)
                    {
                        // With no saved file, an unattended run cannot obtain credentials, so it
                        // returns null instead of opening a dialog.
                        return null;
                    }
                    else
                    {
                        // Credential file not present, get user credentials from login form.
                        using (Login login = new Login())
                        {
                            // Prefills the dialog with the last known user name, which may include
                            // a domain prefix.
                            login.UserName = this.subscriptionItem.UserName;
                            // RememberMe starts cleared, so credentials are saved only when the
                            // user ticks it.
                            login.RememberMe = false;
                            login.Subscription = "Subscription: " + this.subscriptionItem.Subscription.Description;
                            login.StartPosition = FormStartPosition.CenterParent;

                            // Cancel sync.
                            if (login.ShowDialog() == DialogResult.Cancel)
                            {
                                // Cancelling the dialog abandons authentication and returns null.
                                return null;
                            }

                            userName = login.UserName;
                            password = login.Password;
                            domain = login.Domain;

                            // Rebuilds the full name for storage. User "jdoe" with domain "CORP"
                            // becomes "CORP\jdoe"; an empty domain leaves just "jdoe".
                            string fullUserName = userName;
                            if (!string.IsNullOrEmpty(domain)) fullUserName = domain + "\\" + userName;
                            this.subscriptionItem.UserName = fullUserName;

                            // The saved file uses the same full-name format that the file branch
                            // later splits on the backslash.
                            if (login.RememberMe)
                            {
                                try
                                {
                                    // Save user credential data
                                    using (FTAuthentication authentication = new FTAuthentication())
                                    {
                                        // The credentials object is bound to dataPath and filled
                                        // before Encrypt. A failure here ends authentication only
                                        // when a message can be shown.
                                        FTCredentials credentials = new FTCredentials(dataPath);
                                        credentials.UserName = fullUserName;
                                        credentials.Password = password;
                                        authentication.Encrypt(credentials);
                                        credentials = null;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (this.syncOption != FTSyncOption.Scheduled)
                                    {
                                        MessageBox.Show("AuthenticateUser: " + ex.Message);
                                        return null;
                                    }
                                }
                            }
                        }
                    }

                    try
                    {
                        // Create network creadential for the current user.
                        NetworkCredential credential = new NetworkCredential(userName, password, domain);

                        // Turns off the process identity so the explicit credential is used.
                        // PreAuthenticate lets the credential go out without waiting for a
                        // challenge on later requests, and these settings stay on the proxy
                        // for the rest of the sync.
                        this.serviceProxy.UseDefaultCredentials = false;
                        this.serviceProxy.Credentials = credential;
                        this.serviceProxy.PreAuthenticate = true;

                        // Third and final attempt, with the item converted again so that it
                        // carries the user name just set. Its exception is not handled here;
                        // the catch below rethrows it to the caller.
                        return serviceProxy.AuthenticateUser(password, this.GetSubscriptionItem(this.subscriptionItem));
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Stop running synchronization.
        /// </summary>
        public void StopSynchronization()
        {
            // Only raises the flag. Nothing here interrupts a service call that is already
            // running.
            this.cancellationPending = true;
        }

        /// <summary>
        /// Dispose the resources.
        /// </summary>
        public override void Dispose()
        {
            // Adds no cleanup of its own; everything is left to the base provider.
            base.Dispose();
        }

        /// <summary>
        /// Apply the changes.
        /// </summary>
        /// <param name="groupMetadata"> The object which has information about the current sync session.(Contains tables details.) </param>
        /// <param name="dataSet"> The data set which holds the tables changes. </param>
        /// <param name="syncSession"> The object which holds details about the current synchronization session. </param>
        /// <returns> It returns a SyncContext object. </returns>
        public override SyncContext ApplyChanges(SyncGroupMetadata groupMetadata, DataSet dataSet, SyncSession syncSession)
        {
            // All three inputs are converted into the service's types before the call, using the
            // same helpers as GetChanges.
            FTDbServerSyncProviderService.SyncGroupMetadata groupMetaData = this.GetSyncGroupMetadata(groupMetadata);
            FTDbServerSyncProviderService.SyncSession serviceSession = this.GetSyncSession(syncSession);
            FTDbServerSyncProviderService.FTSubscriptionItem subscriptionItem = this.GetSubscriptionItem(this.subscriptionItem);
            FTDbServerSyncProviderService.SyncContext syncContext = null;
            try
            {
                // The session is passed by reference, but its returned contents are not copied
                // back here, unlike in GetChanges.
                syncContext = serviceProxy.ApplyChanges(groupMetaData, dataSet, ref serviceSession, subscriptionItem);
            }
            catch (Exception ex) { throw ex; }
            {
                // Convert SyncContext - added SubscriptionItem as last parameter - works as SyncRuntimeParameter     
                SyncContext returnSyncContext = this.GetSyncContext(syncContext);

                // This block runs only after a successful call. Handlers receive the caller's
                // original metadata and session together with the converted context.
                if (this.changesAppliedHandler != null)
                {
                    ChangesAppliedEventArgs eventArgs = new ChangesAppliedEventArgs(groupMetadata, syncSession, returnSyncContext, null, null);
                    this.changesAppliedHandler.Invoke(this, eventArgs);
                }
                return returnSyncContext;
            }
        }

        /// <summary>
        /// Connects to the web service to get the changes.
        /// </summary>
        /// <param name="groupMetadata"> The metadata object which has information about the tables which need to be synced. </param>
        /// <param name="syncSession"> The object which holds details about the current synchronization session. </param>
        /// <returns> It returns a SyncContext object. </returns>
        public override SyncContext GetChanges(SyncGroupMetadata groupMetadata, SyncSession syncSession)
        {
            // Mapping
            FTDbServerSyncProviderService.SyncGroupMetadata syncGroupMetadata = this.GetSyncGroupMetadata(groupMetadata);
            // The converted copies are sent to the service. The caller's groupMetadata and
            // syncSession are updated from the reply afterwards.
            FTDbServerSyncProviderService.SyncSession serviceSession = this.GetSyncSession(syncSession);
            FTDbServerSyncProviderService.FTSubscriptionItem subscriptionItem = this.GetSubscriptionItem(this.subscriptionItem);
            FTDbServerSyncProviderService.FTSyncContext syncContext = null;
            try
            {
                // The reply's anchors are written onto the caller's metadata right away. A null
                // anchor in the reply sets the caller's anchor to null.
                syncContext = serviceProxy.GetChanges(syncGroupMetadata, ref serviceSession, subscriptionItem);
                groupMetadata.MaxAnchor = this.GetSyncAnchor(syncContext.MaxAnchor);
                groupMetadata.NewAnchor = this.GetSyncAnchor(syncContext.NewAnchor);
            }
            catch (Exception ex) { throw ex; }
            {
                // Kept for the RowCount property until the next GetChanges call.
                this.rowCount = syncContext.RowCount;
                syncSession.ClientId = serviceSession.ClientId;
                syncSession.OriginatorId = serviceSession.OriginatorId;
                // The caller's parameters are replaced, not merged. The service's CustomParameters
                // must be non-null for the loop; an empty array leaves an empty collection.
                syncSession.SyncParameters = new SyncParameterCollection();
                foreach (FTDbServerSyncProviderService.SyncParameter syncParameter in serviceSession.CustomParameters)
                {
                    syncSession.SyncParameters.Add(syncParameter.Name, syncParameter.Value);
                }

                // Progress
                if (this.syncProgressHandler != null)
                {
                    // Current group progress.
                    SyncGroupProgress syncGroupProgress = new SyncGroupProgress();
                    // Progress is built from the reply's first table only. When a handler is
                    // attached, both the reply's TablesProgress and the caller's TablesMetadata
                    // need at least one entry.
                    syncGroupProgress.GroupName = syncContext.GroupProgress.GroupName;

                    // Tables Progress
                    SyncTableProgress syncTableProgress = new SyncTableProgress();
                    syncTableProgress.Deletes = syncContext.GroupProgress.TablesProgress[0].Deletes;
                    syncTableProgress.Inserts = syncContext.GroupProgress.TablesProgress[0].Inserts;
                    syncTableProgress.Updates = syncContext.GroupProgress.TablesProgress[0].Updates;
                    syncTableProgress.RowIndex = 0;

                    // Build sync progress event
                    SyncProgressEventArgs syncProgressEventArgs = new SyncProgressEventArgs(groupMetadata.TablesMetadata[0], syncTableProgress, groupMetadata, syncGroupProgress, SyncStage.DownloadingChanges);
                    // Raised synchronously as the DownloadingChanges stage, before the converted
                    // context is returned.
                    syncProgressHandler.Invoke(this, syncProgressEventArgs);
                }
                // GetSyncContext converts the reply's group progress, dataset and anchors into
                // framework types.
                return this.GetSyncContext(syncContext);
            }
        }

        /// <summary>
        /// Get the database schema.
        /// </summary>
        /// <param name="tableNames"> The collection of tables name. </param>
        /// <param name="syncSession"> The synchronization session. </param>
        /// <returns> It returns a SyncSchema object. </returns>
        public override SyncSchema GetSchema(Collection<string> tableNames, SyncSession syncSession)
        {
            // Copies the collection into an array for the service call. Three names give a
            // three-element array in the same order.
            string[] tables = new string[tableNames.Count];
            for (int i = 0; i < tableNames.Count; i++)
            {
                tables[i] = tableNames[i];
            }

            FTDbServerSyncProviderService.SyncSession serviceSession = this.GetSyncSession(syncSession);
            FTDbServerSyncProviderService.FTSubscriptionItem subscriptionItem = this.GetSubscriptionItem(this.subscriptionItem);
            FTDbServerSyncProviderService.SyncSchema syncSchema = null;
            try
            {
                syncSchema = serviceProxy.GetSchema(tables, serviceSession, subscriptionItem);
            }
            catch (Exception ex) { throw ex; }
            {
                // The schema reply must be non-null, because GetSyncSchema reads its SchemaDataSet
                // without a check.
                return this.GetSyncSchema(syncSchema);
            }
        }

        /// <summary>
        /// Get the server info.
        /// </summary>
        /// <param name="syncSession"> Synchronization session. </param>
        /// <returns> It returns a SyncServerInfo object. </returns>
        public override SyncServerInfo GetServerInfo(SyncSession syncSession)
        {
            // Does not go through the conversion helpers; the base proxy handles this call.
            return base.GetServerInfo(syncSession);
        }

        /// <summary>
        /// Get sync anchor for web service application.
        /// </summary>
        /// <param name="anchor">The server sync anchor</param>
        /// <returns>Microsoft sync anchor</returns>
        private SyncAnchor GetSyncAnchor(FTDbServerSyncProviderService.SyncAnchor anchor)
        {
            // Null maps to null, so a missing anchor from the service stays missing on the
            // framework side.
            if (anchor == null) return null;

            SyncAnchor syncAnchor = new SyncAnchor();
            syncAnchor.Anchor = anchor.Anchor;

            return syncAnchor;
        }

        /// <summary>
        /// Get Sync Anchor.
        /// </summary>
        /// <param name="syncAnchor"> The Sync Anchor. </param>
        /// <returns> It returns an Sync Anchor object. </returns>
        private FTDbServerSyncProviderService.SyncAnchor GetSyncAnchor(SyncAnchor syncAnchor)
        {
            // Reverse of the overload above, used for outgoing group and table anchors. Null again
            // maps to null.
            if (syncAnchor == null) return null;

            FTDbServerSyncProviderService.SyncAnchor anchor = new FTDbServerSyncProviderService.SyncAnchor();
            anchor.Anchor = syncAnchor.Anchor;
            return anchor;
        }

        /// <summary>
        /// Get Sync Schema.
        /// </summary>
        /// <param name="schema"> The Schema. </param>
        /// <returns> It returns an Sync Schema object. </returns>
        private SyncSchema GetSyncSchema(FTDbServerSyncProviderService.SyncSchema schema)
        {
            SyncSchema syncSchema = new SyncSchema();
            // Only the schema dataset is carried over into the framework object.
            syncSchema.SchemaDataSet = schema.SchemaDataSet;

            return syncSchema;
        }

        /// <summary>
        /// Get SyncGroupProgress object.
        /// </summary>
        /// <param name="progress"> The Sync group progress. </param>
        /// <returns> It returns an SyncGroupProgress object object. </returns>
        private SyncGroupProgress GetSyncGroupProgress(FTDbServerSyncProviderService.SyncGroupProgress progress)
        {
            SyncGroupProgress syncGroupProgress = new SyncGroupProgress();
            syncGroupProgress.GroupName = progress.GroupName;
            // Each table, and each conflict within it, becomes a new framework object. The service
            // arrays must be non-null; empty arrays give empty lists.
            foreach (FTDbServerSyncProviderService.SyncTableProgress table in progress.TablesProgress)
            {
                SyncTableProgress tableProgress = new SyncTableProgress();
                tableProgress.ChangesApplied = table.ChangesApplied;
                tableProgress.ChangesFailed = table.ChangesFailed;
                tableProgress.Deletes = table.Deletes;
                tableProgress.Inserts = table.Inserts;
                tableProgress.TableName = table.TableName;
                tableProgress.Updates = table.Updates;

                foreach (FTDbServerSyncProviderService.SyncConflict conflict in table.Conflicts)
                {
                    SyncConflict synConflict = new SyncConflict();
                    synConflict.ClientChange = conflict.ClientChange;
                    synConflict.ConflictType = conflict.ConflictType;
                    synConflict.ErrorMessage = conflict.ErrorMessage;
                    synConflict.ServerChange = conflict.ServerChange;
                    synConflict.SyncStage = conflict.SyncStage;
                    tableProgress.Conflicts.Add(synConflict);
                }

                syncGroupProgress.TablesProgress.Add(tableProgress);
            }

            return syncGroupProgress;
        }

        /// <summary>
        /// Get SyncContext object.
        /// </summary>
        /// <param name="context"> The Sync context. </param>
        /// <returns> It returns an Sync Context object. </returns>
        private SyncContext GetSyncContext(FTDbServerSyncProviderService.SyncContext context)
        {
            // GroupProgress must be non-null, because GetSyncGroupProgress reads it without a
            // check. Null anchors stay null.
            SyncContext syncContext = new SyncContext();

            syncContext.BatchCount = context.BatchCount;
            syncContext.DataSet = context.DataSet;
            syncContext.GroupProgress = this.GetSyncGroupProgress(context.GroupProgress);
            syncContext.MaxAnchor = this.GetSyncAnchor(context.MaxAnchor);
            syncContext.NewAnchor = this.GetSyncAnchor(context.NewAnchor);
            syncContext.OriginatorId = context.OriginatorId;

            return syncContext;
        }

        /// <summary>
        /// Get SyncSession object.
        /// </summary>
        /// <param name="syncSession"> The Sync session. </param>
        /// <returns> It returns an SyncSession object. </returns>
        private FTDbServerSyncProviderService.SyncSession GetSyncSession(SyncSession syncSession)
        {
            // A null session gives a null service session. A null parameter collection leaves
            // CustomParameters unset rather than empty.
            FTDbServerSyncProviderService.SyncSession serviceSession = null;
            if (syncSession != null)
            {
                serviceSession = new FTDbServerSyncProviderService.SyncSession();
                serviceSession.ClientId = syncSession.ClientId;
                serviceSession.OriginatorId = syncSession.OriginatorId;

                if (syncSession.SyncParameters != null)
                {
                    // Parameters are copied by index, so their order is kept; two parameters give
                    // a two-element array.
                    serviceSession.CustomParameters = new FTDbServerSyncProviderService.SyncParameter[syncSession.SyncParameters.Count];
                    for (int i = 0; i < syncSession.SyncParameters.Count; i++)
                    {
                        FTDbServerSyncProviderService.SyncParameter parameter = new FTDbServerSyncProviderService.SyncParameter();
                        parameter.Name = syncSession.SyncParameters[i].Name;
                        parameter.Value = syncSession.SyncParameters[i].Value;
                        serviceSession.CustomParameters[i] = parameter;
                    }
                }
            }
            return serviceSession;
        }

        /// <summary>
        /// Gets the subscriptionItem.
        /// </summary>
        /// <param name="subscriptionItem"> The subscription item. </param>
        /// <returns> It returns an FTSubscriptionItem object. </returns>
        private FTDbServerSyncProviderService.FTSubscriptionItem GetSubscriptionItem(FTSubscriptionItem subscriptionItem)
        {
             // A new service-side item is built field by field on each call, so edits to the
             // client item show up in the next request.
             FTDbServerSyncProviderService.FTSubscriptionItem item = new FTDbServerSyncProviderService.FTSubscriptionItem();
             item.Authentication = subscriptionItem.Authentication;
             item.BatchSize = subscriptionItem.BatchSize;
             // A connection is sent only when it has a non-empty name, and then only that name;
             // otherwise item.Connection stays unset.
             if (subscriptionItem.Connection!=null && !string.IsNullOrEmpty(subscriptionItem.Connection.ConnectionName))
             {
                 item.Connection = new FTDbServerSyncProviderService.FTConnection();
                 //! WE USE only the connection name, 
                 item.Connection.ConnectionName = subscriptionItem.Connection.ConnectionName; 
             }
             item.WebServiceAuthentication = subscriptionItem.WebServiceAuthentication;
             item.Enabled = subscriptionItem.Enabled;
             // These lists, like Mapping and ServerFilters, must be non-null. ToArray takes a
             // snapshot, so later edits do not change a request already built.
             item.EquivalenceFields = subscriptionItem.EquivalenceFields.ToArray();
             item.Fields = subscriptionItem.Fields.ToArray();
             // Mapping entries are copied one by one in the same order, DateTimeMode included.
             item.Mapping = new FTDbServerSyncProviderService.FTMappingItem[subscriptionItem.Mapping.Count];

             for (int i = 0; i < subscriptionItem.Mapping.Count; i++)
             {
                 FTDbServerSyncProviderService.FTMappingItem anItem = new FTDbServerSyncProviderService.FTMappingItem();
                 FTMappingItem mappingItem = subscriptionItem.Mapping[i];
                 anItem = new FTDbServerSyncProviderService.FTMappingItem();
                 anItem.Active = mappingItem.Active;
                 anItem.AllowNull = mappingItem.AllowNull;
                 anItem.CanRead = mappingItem.CanRead;
                 anItem.CanWrite = mappingItem.CanWrite;
                 anItem.ColumnName = mappingItem.ColumnName;
                 anItem.ColumnType = mappingItem.ColumnType;
                 anItem.DateTimeMode = mappingItem.DateTimeMode;
                 anItem.Length = mappingItem.Length;
                 anItem.MapTo = mappingItem.MapTo;
                 anItem.PrimaryKey = mappingItem.PrimaryKey;
                 anItem.PropertyName = mappingItem.PropertyName;
                 anItem.Value = mappingItem.Value;
                 item.Mapping[i] = anItem;
             }

             item.MappingName = subscriptionItem.MappingName;
             // The array size is read from the field while the loop reads the argument. Every
             // caller passes the field, so both counts match.
             item.ServerFilters = new FTDbServerSyncProviderService.FTSubscriptionFilter[this.subscriptionItem.ServerFilters.Count];
             for (int i = 0; i < subscriptionItem.ServerFilters.Count; i++)
             {
                 FTDbServerSyncProviderService.FTSubscriptionFilter anItem = new FTDbServerSyncProviderService.FTSubscriptionFilter();
                 FTSubscriptionFilter filterItem = subscriptionItem.ServerFilters[i];
                 anItem.ColumnName = filterItem.ColumnName;
                 anItem.FilterOperator = filterItem.FilterOperator;
                 anItem.TypeName = filterItem.TypeName;
                 anItem.Value = filterItem.Value;
                 item.ServerFilters[i] = anItem;
             }
             item.SpName_DeleteCommand = subscriptionItem.SpName_DeleteCommand;
             item.SpName_GetPrimaryKey = subscriptionItem.SpName_GetPrimaryKey;
             item.SyncDirection = subscriptionItem.SyncDirection;
             item.SyncInitialized = subscriptionItem.SyncInitialized;
             item.TableName = subscriptionItem.TableName;
             item.UserID = subscriptionItem.UserID;
             item.UserName = subscriptionItem.UserName;
             item.TrackingFields = subscriptionItem.TrackingFields.ToArray();
             // The attachment is optional; when it is absent, item.Attachment is left unset.
             if (subscriptionItem.Attachment != null)
             {
                 FTDbServerSyncProviderService.FTSubscriptionAttachment anAttachment = new FTDbServerSyncProviderService.FTSubscriptionAttachment();
                 anAttachment.MappingName = subscriptionItem.Attachment.MappingName;
                 anAttachment.SyncDirection = subscriptionItem.Attachment.SyncDirection;
                 anAttachment.TableName = subscriptionItem.Attachment.TableName;
                 
                 // Attachment mappings are copied like the main ones, except that DateTimeMode is
                 // not set.
                 anAttachment.Mapping = new FTDbServerSyncProviderService.FTMappingItem[subscriptionItem.Attachment.Mapping.Count];
                 for (int i = 0; i < subscriptionItem.Attachment.Mapping.Count; i++)
                 {
                     FTDbServerSyncProviderService.FTMappingItem anItem = new FTDbServerSyncProviderService.FTMappingItem();
                     FTMappingItem mappingItem = subscriptionItem.Attachment.Mapping[i];
                     anItem = new FTDbServerSyncProviderService.FTMappingItem();
                     anItem.Active = mappingItem.Active;
                     anItem.AllowNull = mappingItem.AllowNull;
                     anItem.CanRead = mappingItem.CanRead;
                     anItem.CanWrite = mappingItem.CanWrite;
                     anItem.ColumnName = mappingItem.ColumnName;
                     anItem.ColumnType = mappingItem.ColumnType;
                     anItem.Length = mappingItem.Length;
                     anItem.MapTo = mappingItem.MapTo;
                     anItem.PrimaryKey = mappingItem.PrimaryKey;
                     anItem.PropertyName = mappingItem.PropertyName;
                     anItem.Value = mappingItem.Value;
                     anAttachment.Mapping[i] = anItem;
                 }
                 item.Attachment = anAttachment;
             }
             return item;
        }

        /// <summary>
        /// Gets sync group metadata.
        /// </summary>
        /// <param name="groupMetadata"> The sync group metadata. </param>
        /// <returns> It returns a SyncGroupMetadata object. </returns>
        private FTDbServerSyncProviderService.SyncGroupMetadata GetSyncGroupMetadata(SyncGroupMetadata groupMetadata)
        {
            // Group fields and anchors are copied directly. Table entries are converted in order,
            // so their indexes match the caller's TablesMetadata.
            FTDbServerSyncProviderService.SyncGroupMetadata syncGroupMetadata = new FTDbServerSyncProviderService.SyncGroupMetadata();
            syncGroupMetadata.BatchCount = groupMetadata.BatchCount;
            syncGroupMetadata.GroupName = groupMetadata.GroupName;
            syncGroupMetadata.MaxAnchor = this.GetSyncAnchor(groupMetadata.MaxAnchor);
            syncGroupMetadata.NewAnchor = this.GetSyncAnchor(groupMetadata.NewAnchor);

            syncGroupMetadata.TablesMetadata = new FTDbServerSyncProviderService.SyncTableMetadata[groupMetadata.TablesMetadata.Count];
            for (int i = 0; i < groupMetadata.TablesMetadata.Count; i++)
            {
                SyncTableMetadata table = groupMetadata.TablesMetadata[i];
                FTDbServerSyncProviderService.SyncTableMetadata tableMetadata = new FTDbServerSyncProviderService.SyncTableMetadata();
                tableMetadata.LastReceivedAnchor = this.GetSyncAnchor(table.LastReceivedAnchor);
                tableMetadata.LastSentAnchor = this.GetSyncAnchor(table.LastSentAnchor);
                tableMetadata.SyncDirection = table.SyncDirection;
                tableMetadata.TableName = table.TableName;
                syncGroupMetadata.TablesMetadata[i] = tableMetadata;
            }
            return syncGroupMetadata;
        }
    }
}
