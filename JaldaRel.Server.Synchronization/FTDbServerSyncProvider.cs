/*
 * Every public sync entry point first calls Prepare. Prepare builds the adapters, the extra
 * commands and the minimum anchor once per instance. GetChanges and ApplyChanges open the
 * connection only when it is closed, and close it only in that case. SetSession then resolves the
 * originator and fills in missing anchors. On the first batch, GetChanges fixes the session's
 * lower and upper anchors and stores them in the sync parameters, so later batches, even on
 * another instance, reuse the same range. When batching is on, a separate count query gives the
 * row count shown by progress.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using JaldaRel.Configuration;
using JaldaRel.Data;
using JaldaRel.Exceptions;
using JaldaRel.Interfaces.Synchronization;
using JaldaRel.Subscriptions;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.Server;

namespace JaldaRel.Server.Synchronization
{
    /// <summary>
    /// Server provider of one subscription item over its server database. The adapters, the client-id,
    /// new-anchor and row-count commands come from FTDbSyncAdapterBuilder; the FTSyncSession variables
    /// (originator, session lower and upper anchor) are put into the session's parameters.
    /// Everything is built on first use, after the caller has put credentials and the user id in place.
    /// </summary>
    public class FTDbServerSyncProvider : DbServerSyncProvider, IFTDbServerSyncProvider
    {
        private FTSubscriptionItem subscriptionItem;
        private FTDbConnection connection;
        private FTDbSyncAdapterBuilder builder;
        private FTDbCommand clientIdCommand;
        private FTDbCommand rowCountCommand;
        private FTDbCommand utcDateCommand;
        /// <summary>
        /// The lowest anchor of the tracking column's type. It serves as the last received anchor
        /// of tables that have never been received.
        /// </summary>
        private object minAnchor;
        /// <summary>
        /// Set only for types with a MaxValue field. For those types it is the upper anchor of a
        /// download session.
        /// </summary>
        private object maxAnchor;
        /// <summary>
        /// These two anchors are fixed at batch 0 and kept for the later batches of the same
        /// session.
        /// </summary>
        private object sessionLowerAnchor;
        private object sessionUpperAnchor;
        private bool cancellationPending;
        private int rowCount;

        public FTDbServerSyncProvider(FTSubscriptionItem subscriptionItem)
        {
            this.subscriptionItem = subscriptionItem;
            // A positive batch size also switches on the separate row-count query in GetChanges.
            this.BatchSize = subscriptionItem.BatchSize;
        }

        /// <summary>
        /// The base property is hidden. The lazy creation also assigns base.Connection, so the base
        /// class and this class work on the same connection.
        /// </summary>
        public new FTDbConnection Connection
        {
            get
            {
                if (connection == null) {
                    connection = new FTDbConnection(ConnectionSettings);
                    base.Connection = connection;
                }
                return connection;
            }
        }

        public bool CancellationPending
        {
            get { return this.cancellationPending; }
            set { this.cancellationPending = value; }
        }

        public int RowCount
        {
            get { return this.rowCount; }
        }

        private ConnectionStringSettings ConnectionSettings
        {
            // The item's own connection settings win; otherwise the named connection from the
            // settings is used.
            get { return subscriptionItem.ConnectionSettings ?? FTSettingsEx.ConnectionSettings(subscriptionItem.ConnectionName); }
        }

        /// <summary>
        /// No user table exists on the server: the database server checks the item's user name with the password.
        /// </summary>
        /// <returns>0 (the database user) when the connection opens, otherwise null</returns>
        public object AuthenticateUser(string password)
        {
            ConnectionStringSettings settings = ConnectionSettings;
            DbConnectionStringBuilder connectionString = FTDbConnection.CreateConnectionStringBuilder(settings);
            // The item's user name and the given password replace those in a copy of the
            // connection string.
            if (!string.IsNullOrEmpty(subscriptionItem.UserName)) {
                connectionString["User ID"] = subscriptionItem.UserName;
            }
            if (password != null) {
                connectionString["Password"] = password;
            }
            FTDbConnection userConnection = new FTDbConnection(new ConnectionStringSettings(settings.Name, connectionString.ConnectionString, settings.ProviderName));
            try {
                // Opening and then closing the connection is the whole check. A DbException means
                // the login failed; any other exception reaches the caller.
                userConnection.Open();
                userConnection.Close();
                return 0;
            }
            catch (DbException) {
                return null;
            }
            finally {
                userConnection.Dispose();
            }
        }

        public void StopSynchronization()
        {
            this.cancellationPending = true;
        }

        public override SyncServerInfo GetServerInfo(SyncSession syncSession)
        {
            Prepare();
            return base.GetServerInfo(syncSession);
        }

        public override SyncSchema GetSchema(Collection<string> tableNames, SyncSession syncSession)
        {
            Prepare();
            return base.GetSchema(tableNames, syncSession);
        }

        public override SyncContext GetChanges(SyncGroupMetadata groupMetadata, SyncSession syncSession)
        {
            Prepare();
            bool open = Open();
            try {
                SetSession(groupMetadata, syncSession);
                // Batch 0 is the first or only batch. SetSession has already given any missing
                // anchor the minimum value, so FromAnchor always has bytes to read.
                if (groupMetadata.BatchCount == 0) {
                    sessionLowerAnchor = FromAnchor(groupMetadata.TablesMetadata[0].LastReceivedAnchor);
                    // With DateTime tracking, the upper anchor is the server's current UTC time.
                    // Otherwise it is the type's MaxValue, e.g. Int64.MaxValue for a long column.
                    sessionUpperAnchor = minAnchor is DateTime ? utcDateCommand.ExecuteScalar() : maxAnchor;
                }
                else if (sessionUpperAnchor == null) {
                    // a provider made for a later batch (the web service) takes the anchors the session brings back
                    sessionLowerAnchor = syncSession.SyncParameters[FTSyncSession.FT_SessionLowerAnchor].Value;
                    // These parameters were written at 995 and 996 during the earlier batch.
                    sessionUpperAnchor = syncSession.SyncParameters[FTSyncSession.FT_SessionUpperAnchor].Value;
                }
                // Writing the anchors back into the session is what lets a later batch, or a new
                // provider instance, find them.
                SetParameter(syncSession, FTSyncSession.FT_SessionLowerAnchor, sessionLowerAnchor);
                SetParameter(syncSession, FTSyncSession.FT_SessionUpperAnchor, sessionUpperAnchor);

                FTSyncContext context = new FTSyncContext(base.GetChanges(groupMetadata, syncSession));
                // Without batching, the count is simply the total the base class reports.
                context.RowCount = context.GroupProgress.TotalChanges;
                if (BatchSize > 0) {
                    foreach (DbParameter parameter in rowCountCommand.Parameters) {
                        // The prefix is stripped from the parameter name, e.g. "@sync_client_id"
                        // with prefix "@" gives "sync_client_id". The value is then looked up
                        // under both the bare name and the full name.
                        string name = parameter.ParameterName.Substring(builder.ParameterPrefix.Length);
                        SyncParameter value = syncSession.SyncParameters[name] ?? syncSession.SyncParameters[parameter.ParameterName];
                        if (name == "sync_client_id") {
                            parameter.Value = syncSession.ClientId;
                        }
                        else if (value != null) {
                            // Parameters with no matching session value keep whatever value they
                            // already had. A null session value is sent as DBNull.
                            parameter.Value = value.Value ?? DBNull.Value;
                        }
                    }
                    context.RowCount = Convert.ToInt32(rowCountCommand.ExecuteScalar());
                }
                // Stored so that RowCount can report it for the progress bar.
                this.rowCount = context.RowCount;
                return context;
            }
            finally {
                Close(open);
            }
        }

        public override SyncContext ApplyChanges(SyncGroupMetadata groupMetadata, DataSet dataSet, SyncSession syncSession)
        {
            Prepare();
            bool open = Open();
            try {
                SetSession(groupMetadata, syncSession);
                // The same originator and anchor filling as in GetChanges applies before the base
                // class applies the uploaded rows.
                return base.ApplyChanges(groupMetadata, dataSet, syncSession);
            }
            finally {
                Close(open);
            }
        }

        public override void Dispose()
        {
            // The fields are cleared after release, so Dispose can be called more than once.
            if (builder != null) {
                builder.Dispose();
                builder = null;
            }
            if (connection != null) {
                connection.Close();
                connection.Dispose();
                connection = null;
            }
        }

        private void Prepare()
        {
            // A non-null builder marks the preparation as done.
            if (builder != null) {
                return;
            }
            builder = new FTDbSyncAdapterBuilder(subscriptionItem, Connection);
            FTDbSyncAdapter adapter = builder.CreateSyncAdapter();
            SyncAdapters.Add(adapter);

            // The attachment adapter gets only an incremental-insert command, derived from the
            // main adapter's insert command.
            DbCommand attachmentCommand = builder.PrepareAttachmentsForSynchronization(adapter, (DbCommand)adapter.SelectIncrementalInsertsCommand);
            if (attachmentCommand != null) {
                FTDbSyncAdapter attachmentAdapter = new FTDbSyncAdapter(subscriptionItem.Attachment.TableName);
                attachmentAdapter.SelectIncrementalInsertsCommand = attachmentCommand;
                SyncAdapters.Add(attachmentAdapter);
            }

            clientIdCommand = builder.CreateSelectClientIdCommand();
            // This call also hands back, through the out parameter, the count query used for
            // batched downloads.
            SelectNewAnchorCommand = builder.CreateSelectNewAnchorCommand(adapter, out rowCountCommand);
            // The query returns the server's current UTC time, as used at 988.
            utcDateCommand = Connection.CreateCommand("SELECT " + builder.getUtcDateString);

            // The anchor type is the type of the tracking field named by the item's AnchorCreated.
            Type anchorType = adapter.TrackingFields[subscriptionItem.AnchorCreated];
            if (anchorType == typeof(DateTime)) {
                minAnchor = new DateTime(1753, 1, 1, 0, 0, 0);
            }
            else if (anchorType == typeof(Byte[])) {
                // Eight zero bytes serve as the lowest binary anchor.
                minAnchor = new byte[8];
            }
            else {
                // Zero is converted to the anchor type, e.g. an Int32 0. MaxValue is read through
                // reflection, so the type must have a public static MaxValue field.
                minAnchor = Convert.ChangeType(0, anchorType);
                maxAnchor = anchorType.GetField("MaxValue").GetValue(null);
            }
        }

        // The provider keeps the connection open around its own commands and the base class's work.
        private bool Open()
        {
            // Returns true only when this call opened the connection. Close then closes only what
            // was opened here, so nested calls leave an outer open connection alone.
            if (Connection.State == ConnectionState.Open) {
                return false;
            }
            Connection.Open();
            return true;
        }

        private void Close(bool open)
        {
            if (open) {
                Connection.Close();
            }
        }

        /// <summary>
        /// The originator id (from the client-id command, 0 without authentication) and the lower anchor of
        /// tables never received (the smallest anchor, so that everything is selected).
        /// </summary>
        private void SetSession(SyncGroupMetadata groupMetadata, SyncSession syncSession)
        {
            // A stop request is honoured at the start of each GetChanges or ApplyChanges call, by
            // throwing.
            if (cancellationPending) {
                throw new FTException("Synchronization stopped.");
            }
            object originatorId = null;
            if (clientIdCommand != null) {
                originatorId = clientIdCommand.ExecuteScalar();
                if (originatorId == null || originatorId is DBNull) {
                    // When the query returns nothing, the value of its originator parameter is
                    // used instead, e.g. an output parameter.
                    originatorId = clientIdCommand.Parameters[builder.ParameterPrefix + "sync_originator_id"].Value;
                }
            }
            // With no command, or still no value, the originator is 0. A result of 42 becomes
            // OriginatorId 42 and is also copied into the session parameters.
            syncSession.OriginatorId = originatorId == null || originatorId is DBNull ? 0 : Convert.ToInt32(originatorId);
            SetParameter(syncSession, FTSyncSession.FT_SyncOriginatorID, syncSession.OriginatorId);

            foreach (SyncTableMetadata table in groupMetadata.TablesMetadata) {
                // A table with no anchor gets the serialised minimum anchor, so its first download
                // selects every row.
                if (table.LastReceivedAnchor == null || table.LastReceivedAnchor.Anchor == null) {
                    table.LastReceivedAnchor = ToAnchor(minAnchor);
                }
            }
        }

        private static void SetParameter(SyncSession syncSession, string name, object value)
        {
            // The collection is created when missing. An existing parameter is overwritten rather
            // than added twice.
            if (syncSession.SyncParameters == null) {
                syncSession.SyncParameters = new SyncParameterCollection();
            }
            if (syncSession.SyncParameters.Contains(name)) {
                syncSession.SyncParameters[name].Value = value;
            }
            else {
                syncSession.SyncParameters.Add(name, value);
            }
        }

        // Anchors travel as the binary-serialised anchor value.
        private static SyncAnchor ToAnchor(object value)
        {
            // FromAnchor must use the same BinaryFormatter format; anchor bytes in any other
            // format fail to deserialise.
            using (MemoryStream stream = new MemoryStream()) {
                new BinaryFormatter().Serialize(stream, value);
                SyncAnchor anchor = new SyncAnchor();
                anchor.Anchor = stream.ToArray();
                return anchor;
            }
        }

        private static object FromAnchor(SyncAnchor anchor)
        {
            using (MemoryStream stream = new MemoryStream(anchor.Anchor)) {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
