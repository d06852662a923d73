/*
 * Builds the database commands that a synchronization adapter runs for one subscribed table. It
 * reads the table's schema through the connection and derives column types, the identity column,
 * the primary key and the types of the tracking columns. From these it writes INSERT, UPDATE and
 * DELETE text, plus SELECT queries that fetch the rows changed between two anchors. The
 * constructor adapts the SQL to the database client: row-limit syntax, date functions, identity
 * function and parameter prefix. Schema data loads lazily through properties that call FillSchema,
 * FillSchema_Tombstone, GetDataColumns and GetTrackingFields, and these loads fill each other's
 * caches. CreateSyncAdapter is the main entry point; the anchor, client-id and attachment commands
 * come from separate public methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Globalization;
using JaldaRel.Exceptions;
using JaldaRel.Data;
using JaldaRel.Subscriptions;
using JaldaRel.Log;

namespace JaldaRel.Server.Synchronization
{
    public class FTDbSyncAdapterBuilder : IDisposable
    {
        #region Constants
        /// <summary>
        /// SQL Server row-limit template. The constructor formats it with BatchSize (for example
        /// "TOP 500") or empties it for MySQL, and CreateSelectNewAnchorCommand puts it right after
        /// SELECT.
        /// </summary>
        private string rowCountString = "TOP {0}";
        /// <summary>
        /// SQL Server function that returns the last identity value. AddInsertCommand appends it
        /// after the INSERT, and the constructor swaps in the MySQL function for MySQL.
        /// </summary>
        private string identityString = "@@IDENTITY";

        /// <summary>
        /// MySQL equivalents of the date functions. The constructor copies them into getDateString
        /// and getUtcDateString when the client is MySQL.
        /// </summary>
        public string getDateStringMySql = "NOW()";
        public string getUtcDateStringMySql = "UTC_TIMESTAMP()";
        /// <summary>
        /// MySQL counterpart of identityString; it only takes effect when the constructor copies it
        /// over.
        /// </summary>
        private string identityStringMySql = "LAST_INSERT_ID()";
        /// <summary>
        /// MySQL row-limit template. It goes at the end of the anchor query (for example "LIMIT
        /// 500") and is emptied for SQL Server, so exactly one of the two limit strings is
        /// non-empty for those two clients.
        /// </summary>
        private string rowCountStringMySql = "LIMIT {0}";

        #endregion

        #region Variables

        #region Private Fields
        /// <summary>
        /// Created from the connection. It is used only to quote identifiers and to supply the
        /// separator between an alias and a column.
        /// </summary>
        private DbCommandBuilder commandBuilder;

        private FTSubscriptionItem subscriptionItem;
        private FTDbConnection connection;

        /// <summary>
        /// Quoted forms of the DataColumns keys, in the dictionary's enumeration order; this is the
        /// column list of the incremental SELECTs.
        /// </summary>
        private List<string> columnNames;
        /// <summary>
        /// Server column names taken from the mapping. Each starts with the placeholder type
        /// string, and FillSchema replaces it with the real column type when the table has that
        /// column.
        /// </summary>
        private Dictionary<string, Type> dataColumns;
        /// <summary>
        /// Stays null when no mapped column auto-increments. In that case each read of
        /// IdentityColumnName calls FillSchema again, which returns at once because the schema is
        /// already cached.
        /// </summary>
        private string identityColumnName;
        private DataTable schemaTable;
        /// <summary>
        /// Stays null when the table reports no primary key. The UPDATE and DELETE builders check
        /// for this and then skip their command.
        /// </summary>
        private Dictionary<string, DataColumn> primaryKeyList;
        /// <summary>
        /// Tracking column names from the subscription. Their types start as string and are refined
        /// from the main table by FillSchema and from the tombstone table by FillSchema_Tombstone.
        /// </summary>
        private Dictionary<string, Type> trackingFields;

        /// <summary>
        /// Schema of the tombstone table. It stays null when delete tracking is not configured.
        /// </summary>
        private DataTable schemaTable_Tombstone;

        #endregion

        #region Public Fields
        /// <summary>
        /// Public and overwritten in the constructor for MySQL. Insert, update and anchor SQL embed
        /// getUtcDateString literally, so it must hold a valid SQL expression for the client.
        /// </summary>
        public string getDateString = "GETDATE()";
        public string getUtcDateString = "GETUTCDATE()";

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// The command builder must exist before any quoting, so it is created first, and its
        /// QuotePrefix/QuoteSuffix overwrite the bracket defaults. Each client then gets its own
        /// adjustments: SQL Server keeps TOP and drops LIMIT, MySQL switches the date and identity
        /// functions and uses LIMIT, and Oracle only changes the parameter prefix to a colon.
        /// Reading BatchSize here means the subscription item must be non-null and its batch size
        /// final before construction.
        /// </summary>
        public FTDbSyncAdapterBuilder(FTSubscriptionItem subscriptionItem, FTDbConnection connection)
        {
            this.connection = connection;
            this.subscriptionItem = subscriptionItem;
            this.commandBuilder = Connection.CreateCommandBuilder();
            quotePrefix = commandBuilder.QuotePrefix;
            quoteSuffix = commandBuilder.QuoteSuffix;

            if (DbClient == FTDbClient.SqlServer)
            {
                // With BatchSize 250 this gives "TOP 250". A BatchSize of 0 gives "TOP 0", but
                // that value is only used by the batched anchor path, which does not run when the
                // batch size is 0.
                this.rowCountString = string.Format(this.rowCountString, BatchSize);
                this.rowCountStringMySql = "";
            }
            else if (DbClient == FTDbClient.MySql)
            {
                this.getDateString = getDateStringMySql;
                this.getUtcDateString = getUtcDateStringMySql;
                this.rowCountString = "";
                this.rowCountStringMySql = string.Format(this.rowCountStringMySql, BatchSize);
                this.identityString = this.identityStringMySql;
            }
            else if (DbClient == FTDbClient.Oracle)
            {
                // Only the prefix changes for Oracle. Quoting still comes from the command
                // builder, and QuoteTableName lowercases names for this client.
                this.parameterPrefix = ":";
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Read through the connection on every access rather than cached, so all client branches
        /// follow whatever the connection reports.
        /// </summary>
        public FTDbClient DbClient
        {
            get
            {
                return this.Connection.DbClient;
            }
        }

        /// <summary>
        /// Default only; the constructor replaces it with the command builder's prefix.
        /// </summary>
        private string quotePrefix = "[";
        private string QuotePrefix
        {
            get
            {
                return this.quotePrefix;
            }
        }

        private string quoteSuffix = "]";
        private string QuoteSuffix
        {
            get
            {
                return this.quoteSuffix;
            }
        }

        /// <summary>
        /// Used by ParameterName for every parameter this builder creates. Changing it through the
        /// setter after commands are built leaves the existing command text with the old prefix.
        /// </summary>
        private string parameterPrefix = "@";

        public string ParameterPrefix
        {
            get
            {
                return this.parameterPrefix;
            }
            set
            {
                this.parameterPrefix = value;
            }
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// A value of 0 makes CreateSelectNewAnchorCommand return a single-anchor command with no
        /// batching.
        /// </summary>
        private int BatchSize
        {
            get
            {
                return this.SubscriptionItem.BatchSize;
            }
        }

        /// <summary>
        /// When true, the change filters also exclude rows whose originator column matches the
        /// requesting originator, so a client does not download its own changes.
        /// </summary>
        private bool SyncInitialized
        {
            get
            {
                return this.SubscriptionItem.SyncInitialized;
            }
        }

        private FTSubscriptionItem SubscriptionItem
        {
            get
            {
                return this.subscriptionItem;
            }
        }

        private FTDbConnection Connection
        {
            get
            {
                return this.connection;
            }
        }

        /// <summary>
        /// Builds its cache on first read; reading it also triggers DataColumns and therefore
        /// FillSchema.
        /// </summary>
        private List<string> ColumnNames
        {
            get
            {
                if (this.columnNames == null) {
                    GetColumnNames();
                }
                return this.columnNames;
            }
        }

        private Dictionary<string, Type> DataColumns
        {
            get
            {
                if (this.dataColumns == null) {
                    GetDataColumns();
                }
                return this.dataColumns;
            }
        }

        /// <summary>
        /// A null result means the table has no auto-increment column among the mapped columns.
        /// </summary>
        private string IdentityColumnName
        {
            get
            {
                if (identityColumnName == null) {
                    FillSchema();
                }
                return this.identityColumnName;
            }
        }

        private DataTable SchemaTable
        {
            get
            {
                if (schemaTable == null) {
                    FillSchema();
                }
                return this.schemaTable;
            }
        }

        /// <summary>
        /// Main-table schema columns. The insert and update filters use them to type their anchor
        /// and originator parameters, so the anchor and CreatedBy columns must exist in the main
        /// table.
        /// </summary>
        private DataColumnCollection Columns
        {
            get
            {
                return this.SchemaTable.Columns;
            }
        }

        /// <summary>
        /// Callers must accept null, which means the table has no primary key.
        /// </summary>
        private Dictionary<string, DataColumn> PrimaryKeyList
        {
            get
            {
                if (primaryKeyList == null) {
                    FillSchema();
                }
                return this.primaryKeyList;
            }
        }

        /// <summary>
        /// The first read calls GetTrackingFields, which also loads the tombstone schema when
        /// delete tracking is configured.
        /// </summary>
        private Dictionary<string, Type> TrackingFields
        {
            get
            {
                if (trackingFields == null) {
                    GetTrackingFields();
                }
                return this.trackingFields;
            }
        }

        private string TableName
        {
            get
            {
                return SubscriptionItem.TableName;
            }
        }

        /// <summary>
        /// For a table named Orders this yields Orders_Tombstone; deletions are recorded in and
        /// read from that companion table.
        /// </summary>
        private string TableName_Tombstone
        {
            get
            {
                return TableName + "_Tombstone";
            }
        }

        /// <summary>
        /// When DeletedBy or AnchorDeleted is empty the load does nothing, so this returns null and
        /// retries the load on every read.
        /// </summary>
        private DataTable SchemaTable_Tombstone
        {
            get
            {
                if (schemaTable_Tombstone == null) {
                    FillSchema_Tombstone();
                }
                return this.schemaTable_Tombstone;
            }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Releases the connection and subscription references without closing or disposing the
        /// connection; the cached main schema table is the only object disposed here.
        /// </summary>
        public void Dispose()
        {
            if (connection != null) {
                this.connection = null;
            }
            if (subscriptionItem != null) {
                this.subscriptionItem = null;
            }
            if (schemaTable != null) {
                schemaTable.Dispose();
                this.schemaTable = null;
            }
        }
        #endregion

        #region Private Methods
        private string ParameterName(string parameterName)
        {
            return string.Format("{0}{1}", this.ParameterPrefix, parameterName);
        }        

        /// <summary>
        /// Returns an empty string for null or empty names, so optional tracking columns that are
        /// not configured come out as "". Callers such as CreateSelectNewAnchorCommand then test
        /// for that emptiness.
        /// </summary>
        private string QuoteColumnName(string name)
        {
            if (string.IsNullOrEmpty(name)) {
                return "";
            }
            return commandBuilder.QuoteIdentifier(name);
        }

        /// <summary>
        /// With an alias the result is alias, separator and column, each quoted; with bracket
        /// quoting, alias A and column Id give [A].[Id]. An empty alias falls back to the plain
        /// quoted column.
        /// </summary>
        private string QuoteColumnName(string name, string tableAlias)
        {
            if (string.IsNullOrEmpty(name)) {
                return "";
            }

            if (string.IsNullOrEmpty(tableAlias)) {
                return QuoteColumnName(name);
            }

            return string.Format("{0}{1}{2}", commandBuilder.QuoteIdentifier(tableAlias), commandBuilder.SchemaSeparator, commandBuilder.QuoteIdentifier(name));
        }

        /// <summary>
        /// On Oracle the name is lowercased before quoting, so the quoted identifier matches the
        /// lowercase table name that FillSchema also uses there.
        /// </summary>
        private string QuoteTableName(string name)
        {
            if (string.IsNullOrEmpty(name)) {
                return "";
            }

            if (DbClient == FTDbClient.Oracle) {
                name = name.ToLower();
            }

            return commandBuilder.QuoteIdentifier(name);
        }

        private string GetFilterToken(string columnName)
        {
            string tokenFormat = "({0} = {1})";
            return string.Format(tokenFormat, commandBuilder.QuoteIdentifier(columnName), ParameterName(columnName));
        }

        private string GetFilterToken(string columnName, string tableAlias)
        {
            string tokenFormat = "({0}{1}{2} = {3})";
            return string.Format(tokenFormat, commandBuilder.QuoteIdentifier(tableAlias), commandBuilder.SchemaSeparator, commandBuilder.QuoteIdentifier(columnName), ParameterName(columnName));
        }

        private string GetUpdateToken(string columnName)
        {
            string tokenFormat = "{0} = {1}";
            return string.Format(tokenFormat, commandBuilder.QuoteIdentifier(columnName), ParameterName(columnName));
        }

        private string GetUpdateToken(string columnName, string parameterName)
        {
            string tokenFormat = "{0} = {1}";
            return string.Format(tokenFormat, commandBuilder.QuoteIdentifier(columnName), ParameterName(parameterName));
        }

        /// <summary>
        /// Collects the distinct, non-empty server column names from the mapping; when two mapping
        /// items share a column, the first one wins. A null mapping leaves an empty dictionary and
        /// skips the schema load.
        /// </summary>
        private void GetDataColumns()
        {
            if (dataColumns != null) {
                return;
            }

            // Assigned before FillSchema runs, because FillSchema reads DataColumns, and a null
            // field at that point would call back into this method.
            dataColumns = new Dictionary<string, Type>();
            var mapping = subscriptionItem.Mapping;
            if (mapping == null) {
                return;
            }

            foreach (FTMappingItem item in mapping) {
                if (!string.IsNullOrEmpty(item.ColumnName) && !dataColumns.ContainsKey(item.ColumnName)) {
                    dataColumns.Add(item.ColumnName, typeof(string));
                }
            }

            // Replaces the placeholder string types with the table's real column types and records
            // the identity column and primary key.
            FillSchema();
        }

        /// <summary>
        /// Quotes each data column name in dictionary order. Reading DataColumns here can trigger
        /// the whole schema load.
        /// </summary>
        private void GetColumnNames()
        {
            if (columnNames != null) {
                return;
            }

            columnNames = new List<string>();

            foreach (string columnName in DataColumns.Keys) {
                columnNames.Add(QuoteColumnName(columnName));
            }
        }

        /// <summary>
        /// Unlike the other loaders, this has no early return, so each call rebuilds the
        /// dictionary. Duplicate non-empty names in the subscription's tracking list make
        /// Dictionary.Add throw.
        /// </summary>
        private void GetTrackingFields()
        {
            trackingFields = new Dictionary<string, Type>();
            // Obtengo los campos de control
            foreach (string field in subscriptionItem.TrackingFields) {
                if (!string.IsNullOrEmpty(field)) {
                    // The string type is only a placeholder until a schema load supplies the
                    // column type.
                    trackingFields.Add(field, typeof(string)); // Agrego el campo de control
                }
            }
            // Refines the types from the tombstone table when delete tracking is configured.
            // FillSchema refines them from the main table, so for a column that exists in both
            // tables, the type from whichever load runs last remains.
            FillSchema_Tombstone();
        }


        /// <summary>
        /// Obtiene el filtro a nivel servidor
        /// </summary>
        private void GetServerFilter(out StringBuilder filterClause, out List<DbParameter> parameters)
        {
            // Convenience overload that leaves columns unqualified.
            GetServerFilter(out filterClause, out parameters, null);
        }

        private void GetServerFilter(out StringBuilder filterClause, out List<DbParameter> parameters, string tableAlias)
        {
            var conn = this.Connection;
            // Resultado
            filterClause = new StringBuilder();
            parameters = new List<DbParameter>();

            foreach (FTSubscriptionFilter filter in subscriptionItem.ServerFilters) {
                if (!string.IsNullOrEmpty(filter.ColumnName)) {
                    // Instancio un parametro
                    DbParameter param = null;

                    // Analizo si el parametro es UserID o Customizado
                    if (filter.Value.ToString().ToUpper() == "USERID") {
                        // A filter whose value is the text USERID, in any letter case, compares
                        // against the shared user-id parameter instead of a literal. That
                        // parameter is created as Int32 with no value here.
                        string parameterName = ParameterName("FT_SyncUserID");

                        if (filterClause.Length > 0) {
                            filterClause.Append(" AND ");
                        }
                        filterClause.Append("(").Append(QuoteColumnName(filter.ColumnName, tableAlias)).Append(filter.Operation).Append(parameterName).Append(")");
                        param = conn.CreateDbParameter(parameterName, System.Data.DbType.Int32);
                    }
                    else // CUSTOM
                    {
                        // Custom filters use the filter column's own name as the parameter name,
                        // so two filters on the same column produce two parameters with the same
                        // name.
                        string parameterName = ParameterName(filter.ColumnName);
                        DbType valor_dbtype = System.Data.DbType.String;
                        object valor_value = Convert.ToString(filter.Value);

                        // The parameter type comes from parsing the .NET type name as a DbType;
                        // for example Int32 maps to DbType.Int32. A name with no DbType member,
                        // such as Char, or a value that will not convert, throws and lands in the
                        // catch, which falls back to a string.
                        try {
                            if (filter.Type != null) {
                                if (filter.Type == typeof(Guid)) { // http://msdn.microsoft.com/es-ar/library/system.data.dbtype(v=vs.90).aspx
                                    // Guid is handled separately so the text value is parsed into
                                    // a Guid object and sent with the Guid DbType.
                                    valor_dbtype = System.Data.DbType.Guid;
                                    valor_value = new Guid(Convert.ToString(filter.Value));
                                }
                                else {
                                    valor_dbtype = (System.Data.DbType)Enum.Parse(typeof(System.Data.DbType), filter.Type.Name, true);
                                    valor_value = Convert.ChangeType(filter.Value, filter.Type);
                                }
                            }
                        }
                        catch {
                            // Any failure in the typing step gives a String parameter holding the
                            // value's text, so a bad filter type never stops the command from
                            // being built.
                            valor_dbtype = System.Data.DbType.String;
                            valor_value = Convert.ToString(filter.Value);
                        }

                        if (filterClause.Length > 0) {
                            filterClause.Append(" AND ");
                        }
                        filterClause.Append("(").Append(QuoteColumnName(filter.ColumnName, tableAlias)).Append(filter.Operation).Append(parameterName).Append(")");
                        // The literal filter value is bound here, so custom filters carry their
                        // value with the command; the user-id parameter above is left for the
                        // caller to fill.
                        param = conn.CreateDbParameter(parameterName, valor_dbtype, null, valor_value);
                    }

                    parameters.Add(param);
                }
            }
            conn = null;
        }

        /// <summary>
        /// Builds the WHERE condition for deleted rows read from the tombstone table. A row matches
        /// when its delete anchor lies in the half-open window (last received, new received].
        /// Without a client-id column, rows deleted by the requesting originator are excluded. With
        /// one, such rows still pass when their client id differs or is NULL, so another client of
        /// the same originator still receives them. The tableAlias argument is not used in the
        /// text.
        /// </summary>
        private void GetSyncFilterForIncrementalDeletes(out StringBuilder filterClause, out List<DbParameter> parameters, string tableAlias, DataTable schemaTable)
        {
            var columns = schemaTable.Columns;
            var conn = this.Connection;

            // Resultado
            filterClause = new StringBuilder();
            parameters = new List<DbParameter>();

            var sOrigenID = subscriptionItem.DeletedBy;
            var sAnchor = subscriptionItem.AnchorDeleted;
            var sTrack = subscriptionItem.ClientID;
            string filter = null;

            if (string.IsNullOrEmpty(sTrack)) {
                // For example, anchor 10 passes when the last received anchor is 5 and the new one
                // is 10, but not when the last received anchor is 10, because the lower bound is
                // exclusive.
                filter = string.Format("({2} < {0} AND {0} <= {3}) AND ({1} <> {4})",
                QuoteColumnName(sAnchor),
                QuoteColumnName(sOrigenID),
                ParameterName("sync_last_received_anchor"),
                ParameterName("sync_new_received_anchor"),
                ParameterName("FT_SyncOriginatorID"));
            }
            else {
                filter = string.Format("({3} < {0} AND {0} <= {4}) AND (({1} <> {5}) OR ({1} = {5} AND ({2} <> {6} OR {2} IS NULL)))",
                QuoteColumnName(sAnchor),
                QuoteColumnName(sOrigenID),
                QuoteColumnName(sTrack),
                ParameterName("sync_last_received_anchor"),
                ParameterName("sync_new_received_anchor"),
                ParameterName("FT_SyncOriginatorID"),
                ParameterName("sync_client_id"));
            }
            // Agrego el filtro
            filterClause.Append(filter);

            DbParameter param = null;

            // Anchor and originator parameters take their types from the passed tombstone schema,
            // so those columns must exist there or the column lookup throws. Their values are left
            // unset for the caller to supply.
            param = conn.CreateDbParameter(ParameterName("sync_last_received_anchor"),
                columns[sAnchor].DataType);
            parameters.Add(param);

            param = conn.CreateDbParameter(ParameterName("sync_new_received_anchor"),
                columns[sAnchor].DataType);
            parameters.Add(param);

            param = conn.CreateDbParameter(ParameterName("FT_SyncOriginatorID"),
                columns[sOrigenID].DataType);
            parameters.Add(param);

            // The client-id parameter exists only when the subscription names a client-id column;
            // its type comes from TrackingFields.
            if (!string.IsNullOrEmpty(sTrack)) {
                param = conn.CreateDbParameter(ParameterName("sync_client_id"),
                    TrackingFields[sTrack]);
                parameters.Add(param);
            }

        }

        /// <summary>
        /// Selects rows that were inserted and not updated since: the created and updated anchors
        /// are equal, and the updated anchor lies in (last received, new received]. The originator
        /// exclusion is added only when SyncInitialized is true, yet the originator parameter is
        /// always added. The tableAlias argument does not affect the text.
        /// </summary>
        private void GetSyncFilterForIncrementalInserts(out StringBuilder filterClause, out List<DbParameter> parameters, string tableAlias)
        {
            var conn = this.Connection;

            // Resultado
            filterClause = new StringBuilder();
            parameters = new List<DbParameter>();

            var sOrigenID = subscriptionItem.CreatedBy;
            var sAnchor = subscriptionItem.AnchorCreated;
            var sAnchor_Upd = subscriptionItem.AnchorUpdated;
            var sTrack = subscriptionItem.ClientID;
            string filter = null;

            if (string.IsNullOrEmpty(sTrack)) {
                // With created = updated = 7, last received 5 and new received 10, the row
                // qualifies as an insert; once an update moves the updated anchor to 12, it no
                // longer equals the created anchor and moves to the update query.
                filter = string.Format("({0} = {1}) AND ({2} < {1} AND {1} <= {3})",
                QuoteColumnName(sAnchor),
                QuoteColumnName(sAnchor_Upd),
                ParameterName("sync_last_received_anchor"),
                ParameterName("sync_new_received_anchor"));
                if (this.SyncInitialized) {
                    filter += string.Format(" AND (({0} <> {1}))", QuoteColumnName(sOrigenID), ParameterName("FT_SyncOriginatorID"));
                }
            }
            else {
                filter = string.Format("({0} = {1}) AND ({2} < {1} AND {1} <= {3})",
                QuoteColumnName(sAnchor),
                QuoteColumnName(sAnchor_Upd),
                ParameterName("sync_last_received_anchor"),
                ParameterName("sync_new_received_anchor"));
                if (this.SyncInitialized) {
                    // Same ownership rule as the delete filter, applied to the creator column:
                    // rows by another originator pass, and rows by the same originator pass only
                    // for a different or NULL client id.
                    filter = filter + string.Format(" AND (({0} <> {2}) OR ({0} = {2} AND ({1} <> {3} OR {1} IS NULL)))",
                    QuoteColumnName(sOrigenID),
                    QuoteColumnName(sTrack),
                    ParameterName("FT_SyncOriginatorID"),
                    ParameterName("sync_client_id"));
                }
            }
            // Agrego el filtro
            filterClause.Append(filter);

            DbParameter param = null;

            // Both window parameters take the created-anchor column's type, so the created and
            // updated anchors must share a comparable type.
            param = conn.CreateDbParameter(ParameterName("sync_last_received_anchor"),
                Columns[sAnchor].DataType);
            parameters.Add(param);

            param = conn.CreateDbParameter(ParameterName("sync_new_received_anchor"),
                Columns[sAnchor].DataType);
            parameters.Add(param);

            param = conn.CreateDbParameter(ParameterName("FT_SyncOriginatorID"),
                Columns[sOrigenID].DataType);
            parameters.Add(param);

            if (!string.IsNullOrEmpty(sTrack)) {
                param = conn.CreateDbParameter(ParameterName("sync_client_id"),
                    TrackingFields[sTrack]);
                parameters.Add(param);
            }

        }

        /// <summary>
        /// Selects rows changed after insertion: the created and updated anchors differ, and the
        /// updated anchor lies in the window. This is the complement of the insert filter's
        /// equality test, so each changed row in the window falls into exactly one of the two
        /// queries. When SyncInitialized is true, the requesting originator's own updates are
        /// excluded, with the same client-id refinement as the other filters.
        /// </summary>
        private void GetSyncFilterForIncrementalUpdates(out StringBuilder filterClause, out List<DbParameter> parameters, string tableAlias)
        {
            var conn = this.Connection;

            // Resultado
            filterClause = new StringBuilder();
            parameters = new List<DbParameter>();

            var sOrigenCreateID = subscriptionItem.CreatedBy;
            var sAnchor = subscriptionItem.AnchorCreated;
            var sOrigenID = subscriptionItem.UpdatedBy;
            var sAnchor_Upd = subscriptionItem.AnchorUpdated;
            var sTrack = subscriptionItem.ClientID;
            string filter = null;

            if (string.IsNullOrEmpty(sTrack)) {
                filter = string.Format("({0} <> {1}) AND ({2} < {1} AND {1} <= {3})",
                QuoteColumnName(sAnchor),
                QuoteColumnName(sAnchor_Upd),
                ParameterName("sync_last_received_anchor"),
                ParameterName("sync_new_received_anchor"));
                if (this.SyncInitialized) {
                    filter = filter + string.Format(" AND ({0} <> {1})",
                    QuoteColumnName(sOrigenID),
                    ParameterName("FT_SyncOriginatorID"));
                }
            }
            else {
                filter = string.Format("({0} <> {1}) AND ({2} < {1} AND {1} <= {3})",
                QuoteColumnName(sAnchor),
                QuoteColumnName(sAnchor_Upd),
                ParameterName("sync_last_received_anchor"),
                ParameterName("sync_new_received_anchor"));
                if (this.SyncInitialized) {
                    filter = filter + string.Format(" AND ({0} <> {2} OR ({0} = {2} AND ({1} <> {3} OR {1} IS NULL)))",
                    QuoteColumnName(sOrigenID),
                    QuoteColumnName(sTrack),
                    ParameterName("FT_SyncOriginatorID"),
                    ParameterName("sync_client_id"));
                }
            }

            // Agrego el filtro
            filterClause.Append(filter);

            DbParameter param = null;

            param = conn.CreateDbParameter(ParameterName("sync_last_received_anchor"),
                Columns[sAnchor].DataType);
            parameters.Add(param);

            param = conn.CreateDbParameter(ParameterName("sync_new_received_anchor"),
                Columns[sAnchor].DataType);
            parameters.Add(param);

            // The originator parameter is typed from the CreatedBy column of the main table, while
            // the condition above compares the UpdatedBy column.
            param = conn.CreateDbParameter(ParameterName("FT_SyncOriginatorID"),
                Columns[sOrigenCreateID].DataType);
            parameters.Add(param);

            if (!string.IsNullOrEmpty(sTrack)) {
                param = conn.CreateDbParameter(ParameterName("sync_client_id"),
                    TrackingFields[sTrack]);
                parameters.Add(param);
            }

        }

        /// <summary>
        /// Loads the main table's schema once by running adapter.FillSchema over a SELECT *
        /// command, which returns column metadata and keys without reading rows. It then writes the
        /// real types into DataColumns, records the auto-increment column and the primary key, and
        /// refines the tracking-field types.
        /// </summary>
        private void FillSchema()
        {
            if (schemaTable != null) {
                return;
            }

            string _tableName = this.TableName;

            if (DbClient == FTDbClient.Oracle) {
                // Oracle names are lowercased to match QuoteTableName, which lowercases the same
                // way for this client.
                _tableName = _tableName.ToLower();
            }

            this.schemaTable = new DataTable(_tableName);
            // Invariant culture keeps the table's string comparisons and formatting independent of
            // the server's regional settings.
            schemaTable.Locale = CultureInfo.InvariantCulture;

            using (DbCommand selectCommand = this.CreateBaseSelectCommand("*", QuoteTableName(_tableName))) {
                using (DbDataAdapter adapter = Connection.CreateDataAdapter(selectCommand)) {
                    // SchemaType.Source keeps the database column names as they are instead of
                    // applying adapter table mappings.
                    this.schemaTable = adapter.FillSchema(this.schemaTable, SchemaType.Source);
                    // Marks DateTime columns as UTC so values read through this schema are treated
                    // as UTC.
                    SetDateTimeMode(DataSetDateTime.Utc, this.schemaTable);
                }
            }

            // Iterates over a copy of the keys because the loop writes back into the same
            // dictionary.
            var tempDataColumns = new List<string>(DataColumns.Keys);
            foreach (string columnName in tempDataColumns) {
                if (schemaTable.Columns.Contains(columnName)) {
                    DataColumns[columnName] = schemaTable.Columns[columnName].DataType;

                    // Detecto si es AutoNumerico
                    if (schemaTable.Columns[columnName].AutoIncrement) {
                        // If several mapped columns auto-increment, the last one in enumeration
                        // order is the one recorded.
                        identityColumnName = columnName;
                    }
                }
                else {
                    // A mapped column missing from the table only produces a trace line; its type
                    // stays string, and it is still used in the generated commands.
                    System.Diagnostics.Trace.WriteLine(string.Format("DataTable \"{0}\" does not contain the Column \"{1}\"",
                    subscriptionItem.TableName, columnName));
                }
            }

            // Detecto la Primarykey
            DataColumn[] pk = schemaTable.PrimaryKey;
            // The dictionary is created only when a key exists, which is what leaves
            // PrimaryKeyList null for key-less tables.
            if (pk != null && pk.Length > 0) {
                primaryKeyList = new Dictionary<string, DataColumn>();
                foreach (DataColumn dataColumn in pk) {
                    primaryKeyList.Add(dataColumn.ColumnName, dataColumn);
                }
            }

            // Detect the tracking columns types
            tempDataColumns = new List<string>(TrackingFields.Keys);
            foreach (string columnName in tempDataColumns) {
                if (schemaTable.Columns.Contains(columnName)) {
                    TrackingFields[columnName] = schemaTable.Columns[columnName].DataType;
                }
            }
        }

        /// <summary>
        /// Loads the tombstone table's schema once, but only when both DeletedBy and AnchorDeleted
        /// are set. It refines the tracking-field types from that table and converts its DateTime
        /// columns to UTC.
        /// </summary>
        private void FillSchema_Tombstone()
        {
            if (schemaTable_Tombstone != null) {
                return;
            }
            if (string.IsNullOrEmpty(subscriptionItem.DeletedBy) || string.IsNullOrEmpty(subscriptionItem.AnchorDeleted)) {
                return;
            }

            string _tableName_Tombstone = this.TableName_Tombstone;

            if (DbClient == FTDbClient.Oracle) {
                _tableName_Tombstone = _tableName_Tombstone.ToLower();
            }

            // GetSchemaTable expects an already quoted name, so the lowercased name is quoted
            // first.
            schemaTable_Tombstone = this.GetSchemaTable(QuoteTableName(_tableName_Tombstone));
            SetDateTimeMode(DataSetDateTime.Utc, schemaTable_Tombstone);

            // Detect the tracking columns types
            var tempDataColumns = new List<string>(TrackingFields.Keys);
            foreach (string columnName in tempDataColumns) {
                if (schemaTable_Tombstone.Columns.Contains(columnName)) {
                    TrackingFields[columnName] = schemaTable_Tombstone.Columns[columnName].DataType;
                }
            }
        }

        /// <summary>
        /// Returns the column metadata of any quoted table name by running a schema-only fill over
        /// SELECT *. The table is unnamed and its DateTime columns are left unconverted; callers
        /// apply UTC mode themselves.
        /// </summary>
        private DataTable GetSchemaTable(string tableName)
        {
            DataTable schemaTable = new DataTable();
            schemaTable.Locale = CultureInfo.InvariantCulture;

            using (DbCommand selectCommand = this.CreateBaseSelectCommand("*", tableName)) {
                using (DbDataAdapter adapter = Connection.CreateDataAdapter(selectCommand)) {
                    schemaTable = adapter.FillSchema(schemaTable, SchemaType.Source);
                }
            }
            return schemaTable;
        }

        /// <summary>
        /// Configura las columnas DateTime de una DataTable al tipo UTC
        /// </summary>
        private void SetDateTimeMode(DataSetDateTime dateTimeMode, DataTable table)
        {
            if (table == null) {
                return;
            }

            foreach (DataColumn column in table.Columns) {
                if (column.DataType == typeof(System.DateTime) && column.DateTimeMode != dateTimeMode) {
                    column.DateTimeMode = dateTimeMode;
                }
            }
        }

        /// <summary>
        /// Produces a plain "SELECT columns FROM table" with no WHERE clause; callers append
        /// filters and ORDER BY to the text. The column list and table name are inserted as given,
        /// so they must already be quoted.
        /// </summary>
        private DbCommand CreateBaseSelectCommand(string columnList, string tableName)
        {
            // Seteo el Commando
            string sqlSelect =
            "SELECT {0}" +
            " FROM {1}";

            sqlSelect = string.Format(sqlSelect, columnList, tableName);

            DbCommand command = Connection.CreateCommand();
            command.CommandType = CommandType.Text;
            command.CommandText = sqlSelect;

            return command;
        }

        /// <summary>
        /// Sets the query that reads deletions from the tombstone table, or leaves it unset when
        /// delete tracking is not configured. The tombstone schema is read fresh on each call, and
        /// every tombstone column is selected, not only the mapped ones.
        /// </summary>
        private void AddSelectIncrementalDeletesCommand(FTDbSyncAdapter syncAdapter)
        {
            if (string.IsNullOrEmpty(subscriptionItem.DeletedBy) || string.IsNullOrEmpty(subscriptionItem.AnchorDeleted)) {
                return;
            }

            string _tableName_Tombstone = QuoteTableName(TableName_Tombstone);

            if (DbClient == FTDbClient.Oracle) {
                _tableName_Tombstone = _tableName_Tombstone.ToLower();
            }

            // The fresh schema supplies both the selected column list and the parameter types for
            // the delete filter.
            var currentTable = GetSchemaTable(_tableName_Tombstone);

            // Recorro las parejas ClientColumn/ServerColumn
            if (subscriptionItem.TrackingFields.Count > 4) {
                // Entries of the subscription's tracking list after the first four are registered
                // with their tombstone types when the tombstone has them and they are not already
                // known.
                for (int i = 4; i < subscriptionItem.TrackingFields.Count; i++) {
                    string column = subscriptionItem.TrackingFields[i];
                    if (currentTable.Columns.Contains(column) && !TrackingFields.ContainsKey(column)) {
                        TrackingFields.Add(column, currentTable.Columns[column].DataType);
                    }
                }
            }

            var columnNames = new List<string>();
            foreach (DataColumn column in currentTable.Columns) {                
                columnNames.Add(QuoteColumnName(column.ColumnName));                
            }

            var selectCommand = CreateBaseSelectCommand(string.Join(",", columnNames.ToArray()), _tableName_Tombstone);

            // Genero el filtro para obtener los cambios enviados por el cliente no necesariamente ordenados
            StringBuilder filterClause;
            List<DbParameter> parameters;
            // Passing the fresh tombstone schema types the anchor and originator parameters from
            // tombstone columns rather than from the main table.
            GetSyncFilterForIncrementalDeletes(out filterClause, out parameters, null, currentTable);

            StringBuilder builder = new StringBuilder(selectCommand.CommandText);

            // Agrego el filtro para obtener los cambios
            if (filterClause.Length > 0) {
                builder.Append(" WHERE ");
                builder.Append(filterClause.ToString());
                selectCommand.CommandText = builder.ToString();
                selectCommand.Parameters.AddRange(parameters.ToArray());
            }

            syncAdapter.SelectIncrementalDeletesCommand = selectCommand;
        }

        /// <summary>
        /// Reads newly inserted rows of the mapped columns. The result combines the server filters
        /// with the insert filter, as "server AND sync", and sorts by the equivalence fields'
        /// columns. Server-filter parameters are added to the command before the sync parameters,
        /// in the same order as their text.
        /// </summary>
        private void AddSelectIncrementalInsertsCommand(FTDbSyncAdapter syncAdapter)
        {
            var selectCommand = CreateBaseSelectCommand(string.Join(",", ColumnNames.ToArray()), QuoteTableName(TableName));

            // Genero el filtro del servidor
            StringBuilder filterClause_Server;
            List<DbParameter> parameters_Server;
            this.GetServerFilter(out filterClause_Server, out parameters_Server);

            // Genero el filtro para obtener los cambios enviados por el cliente no necesariamente ordenados
            StringBuilder filterClause;
            List<DbParameter> parameters;
            this.GetSyncFilterForIncrementalInserts(out filterClause, out parameters, null);

            StringBuilder builder = new StringBuilder(selectCommand.CommandText);

            // Agrego el filtro para obtener los cambios
            if (filterClause_Server.Length > 0 || filterClause.Length > 0) {
                builder.Append(" WHERE ");
                if (filterClause_Server.Length == 0) {
                    builder.Append(filterClause.ToString());
                }
                else {
                    builder.Append(filterClause_Server).Append(" AND ").Append(filterClause.ToString());
                }
                selectCommand.Parameters.AddRange(parameters_Server.ToArray());
                selectCommand.Parameters.AddRange(parameters.ToArray());
            }
            // Each equivalence field must be a mapping key, otherwise FTException S0001 is thrown.
            // Fields without a column name are skipped, and repeated columns appear only once in
            // the ORDER BY.
            if (subscriptionItem.EquivalenceFields != null && subscriptionItem.EquivalenceFields.Count > 0) {
                List<string> sortBy = new List<string>();
                foreach (string propertyName in subscriptionItem.EquivalenceFields) {
                    if (!subscriptionItem.Mapping.ContainsKey(propertyName)) {
                        throw new FTException("S0001", $"Subscription {subscriptionItem.DisplayText}: EquivalenceFields: {propertyName} not found in Mappings.");
                    }
                    string columnName = subscriptionItem.Mapping[propertyName].ColumnName;
                    if (!string.IsNullOrEmpty(columnName)) {
                        columnName = QuoteColumnName(columnName);
                        if (!sortBy.Contains(columnName)) {
                            sortBy.Add(columnName);
                        }
                    }
                }
                if (sortBy.Count > 0) {
                    builder.Append(" ORDER BY ").Append(string.Join(",", sortBy.ToArray()));
                }
            }
            // The command text is replaced even when no WHERE was added, so the ORDER BY is kept
            // in every case.
            selectCommand.CommandText = builder.ToString();
            syncAdapter.SelectIncrementalInsertsCommand = selectCommand;
        }

        /// <summary>
        /// Mirrors the inserts query with the update filter. Here the ORDER BY and the text
        /// assignment sit inside the WHERE branch, and equivalence fields are looked up without the
        /// missing-key check.
        /// </summary>
        private void AddSelectIncrementalUpdatesCommand(FTDbSyncAdapter syncAdapter)
        {
            var selectCommand = CreateBaseSelectCommand(string.Join(",", ColumnNames.ToArray()), QuoteTableName(TableName));

            // Genero el filtro del servidor
            StringBuilder filterClause_Server;
            List<DbParameter> parameters_Server;
            this.GetServerFilter(out filterClause_Server, out parameters_Server);

            // Genero el filtro para obtener los cambios enviados por el cliente no necesariamente ordenados
            StringBuilder filterClause;
            List<DbParameter> parameters;
            this.GetSyncFilterForIncrementalUpdates(out filterClause, out parameters, null);

            StringBuilder builder = new StringBuilder(selectCommand.CommandText);

            // Agrego el filtro para obtener los cambios
            if (filterClause_Server.Length > 0 || filterClause.Length > 0) {
                builder.Append(" WHERE ");
                if (filterClause_Server.Length == 0) {
                    builder.Append(filterClause.ToString());
                }
                else {
                    builder.Append(filterClause_Server).Append(" AND ").Append(filterClause.ToString());
                }

                if (subscriptionItem.EquivalenceFields != null && subscriptionItem.EquivalenceFields.Count > 0) {
                    List<string> sortBy = new List<string>();
                    foreach (string propertyName in subscriptionItem.EquivalenceFields) {
                        string columnName = subscriptionItem.Mapping[propertyName].ColumnName;
                        if (!string.IsNullOrEmpty(columnName)) {
                            columnName = QuoteColumnName(columnName);
                            if (!sortBy.Contains(columnName)) {
                                sortBy.Add(columnName);
                            }
                        }
                    }
                    if (sortBy.Count > 0) {
                        builder.Append(" ORDER BY ").Append(string.Join(",", sortBy.ToArray()));
                    }
                }

                selectCommand.CommandText = builder.ToString();
                selectCommand.Parameters.AddRange(parameters_Server.ToArray());
                selectCommand.Parameters.AddRange(parameters.ToArray());
            }

            syncAdapter.SelectIncrementalUpdatesCommand = selectCommand;
        }

        /// <summary>
        /// Builds the command that applies a client's deletion to the server. It runs only for
        /// upload directions, only with delete tracking configured, and only when a primary key
        /// exists; otherwise DeleteCommand stays unset. A configured stored procedure name switches
        /// from generated SQL to a procedure call.
        /// </summary>
        private void AddDeleteCommand(FTDbSyncAdapter syncAdapter)
        {
            if (subscriptionItem.SyncDirection != Microsoft.Synchronization.Data.SyncDirection.Bidirectional &&
            subscriptionItem.SyncDirection != Microsoft.Synchronization.Data.SyncDirection.UploadOnly) {
                return;
            }

            if (string.IsNullOrEmpty(subscriptionItem.DeletedBy) || string.IsNullOrEmpty(subscriptionItem.AnchorDeleted)) {
                return;
            }

            if (PrimaryKeyList == null || PrimaryKeyList.Count == 0) {
                return;
            }

            FTDbCommand deleteCommand = null;
            string anchorName = null;

            if (!string.IsNullOrEmpty(subscriptionItem.SpName_DeleteCommand)) {
                deleteCommand = Connection.CreateCommand(subscriptionItem.SpName_DeleteCommand);
                deleteCommand.CommandType = CommandType.StoredProcedure;

                foreach (DataColumn column in PrimaryKeyList.Values) {
                    // Key parameters use the row's original values, so the delete targets the key
                    // the row had before any change on the client.
                    DbParameter param = deleteCommand.AddParameter(ParameterName(column.ColumnName), column.DataType);
                    param.SourceColumn = column.ColumnName;
                    param.SourceVersion = DataRowVersion.Original;
                }

                anchorName = subscriptionItem.ClientID;
                deleteCommand.AddParameter(ParameterName("sync_client_id"), this.TrackingFields[anchorName]);
                deleteCommand.AddParameter(ParameterName("sync_last_received_anchor"), DbType.DateTime);
                // The originator parameter gets a name but no type or value; the caller fills it.
                DbParameter parameterSyncOriginatorId = deleteCommand.CreateParameter();
                parameterSyncOriginatorId.ParameterName = ParameterName("sync_originator_id");
                deleteCommand.Parameters.Add(parameterSyncOriginatorId);
                deleteCommand.AddParameter(ParameterName("sync_force_write"), DbType.Boolean);
                // The procedure is expected to report the affected row count through this output
                // parameter.
                deleteCommand.AddParameter(ParameterName("sync_row_count"), DbType.Int32).Direction = ParameterDirection.Output;

                syncAdapter.DeleteCommand = deleteCommand;
            }
            else {
                deleteCommand = Connection.CreateCommand(null);
                // The text form is two statements. For key Id on table T it becomes "DELETE FROM
                // [T] WHERE ([Id] = @Id); UPDATE [T_Tombstone] SET [DeletedBy] =
                // @FT_SyncOriginatorID WHERE ([Id] = @Id);", which stamps the tombstone row with
                // who deleted it.
                StringBuilder stringBuilder = new StringBuilder("DELETE FROM ");
                stringBuilder.Append(QuoteTableName(TableName));
                stringBuilder.Append(" WHERE ");

                int index = 0;
                string filter = "";

                foreach (string column in PrimaryKeyList.Keys) {
                    if (index++ > 0) {
                        stringBuilder.Append(" AND ");
                    }

                    string filterToken = GetFilterToken(column);
                    stringBuilder.Append(filterToken);
                    // The third argument names the source column, and the original row version
                    // supplies the key value, matching the stored-procedure branch.
                    deleteCommand.AddParameter(ParameterName(column), DataColumns[column], column).SourceVersion = DataRowVersion.Original;

                    // The same key conditions are collected again so the tombstone UPDATE can
                    // reuse them with the same parameters.
                    filter += (filter.Length > 0 ? " AND " : "") + filterToken;
                }
                stringBuilder.Append("; ");

                var sql = "UPDATE {0} SET {1} WHERE {2};";

                var sTable = QuoteTableName(TableName_Tombstone);
                var columnaList = new List<string>();

                anchorName = subscriptionItem.DeletedBy;
                columnaList.Add(QuoteColumnName(anchorName) + " = " + ParameterName("FT_SyncOriginatorID"));
                // The originator parameter's type comes from TrackingFields, so the DeletedBy
                // column must be a known tracking field.
                deleteCommand.AddParameter(ParameterName("FT_SyncOriginatorID"), this.TrackingFields[anchorName]);

                anchorName = subscriptionItem.ClientID;
                // Without a client-id column, the tombstone UPDATE sets only the originator.
                if (!string.IsNullOrEmpty(anchorName)) {
                    var parametroAnchor = ParameterName("sync_client_id");
                    columnaList.Add(QuoteColumnName(anchorName) + " = " + parametroAnchor);
                    deleteCommand.AddParameter(parametroAnchor, this.TrackingFields[anchorName]);
                }

                sql = string.Format(sql, sTable, string.Join(",", columnaList.ToArray()), filter);

                stringBuilder.Append(sql);

                deleteCommand.CommandType = CommandType.Text;
                deleteCommand.CommandText = stringBuilder.ToString();

                stringBuilder.Length = 0;
                stringBuilder = null;

                syncAdapter.DeleteCommand = deleteCommand;
            }
        }

        /// <summary>
        /// Builds the INSERT for rows uploaded by a client. Each mapped server column except the
        /// identity and tracking columns is included when its mapping item is null, readable, or
        /// carries a value. Tracking columns follow: both originator columns are bound to one
        /// originator parameter, the anchor columns use the UTC date function only when so
        /// configured, and the client-id column has its own parameter. SQL Server and MySQL also
        /// return the new identity value.
        /// </summary>
        private void AddInsertCommand(FTDbSyncAdapter syncAdapter)
        {
            var mapping = subscriptionItem.Mapping;

            DbCommand insertCommand = Connection.CreateCommand();
            StringBuilder stringBuilderX = new StringBuilder();
            StringBuilder stringBuilderV = new StringBuilder();

            foreach (string column in DataColumns.Keys) {
                // The identity column is left out so the database generates it; tracking columns
                // are left out here because the block below adds them with sync parameters instead
                // of row values.
                if (column != IdentityColumnName && !TrackingFields.ContainsKey(column)) {

                    #region Item del Mapping

                    // Busco el propertyName en la tabla de mapeo
                    string propertyName = syncAdapter.GetClientColumnFromServerColumn(column);

                    // Obtengo el mappingItem actual
                    FTMappingItem mappingItem = mapping[propertyName];

                    // Agrego el dato al Insert si
                    // 1) el item de mapping es nulo
                    // 2) el item se puede leer (lo estoy enviando)
                    // 3) el item se puede escribir y contiene un valor distinto de nulo
                    if (mappingItem == null || mappingItem.CanRead || mappingItem.Value != null) {
                        if (stringBuilderX.Length > 0) {
                            stringBuilderX.Append(",");
                        }
                        stringBuilderX.Append(QuoteColumnName(column));
                        string parameterName = ParameterName(column);

                        if (stringBuilderV.Length > 0) {
                            stringBuilderV.Append(",");
                        }
                        stringBuilderV.Append(parameterName);

                        DbParameter parameter = insertCommand.CreateParameter();
                        parameter.ParameterName = parameterName;

                        // A mapping ColumnType of DATE, in any letter case, forces DbType.Date;
                        // otherwise the DbType comes from the schema type through the connection.
                        if (subscriptionItem.Mapping[syncAdapter.GetClientColumnFromServerColumn(column)].ColumnType.ToUpper() == "DATE") {
                            parameter.DbType = DbType.Date;
                        }
                        else {
                            parameter.DbType = this.Connection.GetDbType(DataColumns[column]);
                        }

                        // Binding to the row's current value sends the client's new data.
                        parameter.SourceColumn = column;
                        parameter.SourceVersion = DataRowVersion.Current;

                        insertCommand.Parameters.Add(parameter);
                    }

                    #endregion
                }
            }

            #region Add sync tracking columns to the INSERT command

            // Añado columnas de seguimiento al comando Insert
            string columna = subscriptionItem.CreatedBy;
            if (!string.IsNullOrEmpty(columna)) {
                if (stringBuilderX.Length > 0) {
                    stringBuilderX.Append(",");
                }
                stringBuilderX.Append(QuoteColumnName(columna));
                string param = ParameterName("FT_SyncOriginatorID");
                if (stringBuilderV.Length > 0) {
                    stringBuilderV.Append(",");
                }
                stringBuilderV.Append(param);

                // CreatedBy and UpdatedBy share the originator parameter, so the Contains check
                // keeps a second copy from being added when both are configured.
                if (!insertCommand.Parameters.Contains(param)) {
                    DbParameter parameter = insertCommand.CreateParameter();
                    parameter.ParameterName = param;
                    parameter.DbType = this.Connection.GetDbType(this.TrackingFields[columna]);
                    insertCommand.Parameters.Add(parameter);
                }
            }

            columna = subscriptionItem.AnchorCreated;
            if (!string.IsNullOrEmpty(columna)) {
                // An anchor column is written only when it maps to DateTime; anchors of other
                // types are left out of the INSERT for the database to fill.
                if (this.Connection.GetDbType(TrackingFields[columna]) == DbType.DateTime) {
                    // Busco el propertyName en la tabla de mapeo
                    string propertyName = syncAdapter.GetClientColumnFromServerColumn(columna);
                    if (!string.IsNullOrEmpty(propertyName)) {
                        // Obtengo el mappingItem actual
                        FTMappingItem mappingItem = mapping[propertyName];
                        // The column receives the database's UTC function as an SQL literal, not a
                        // parameter, but only when its mapping item is write-only and its value is
                        // the text GETUTCDATE(). For MySQL the literal becomes UTC_TIMESTAMP().
                        if (!mappingItem.CanRead && mappingItem.Value != null && mappingItem.Value.ToString().ToUpper() == "GETUTCDATE()") {
                            if (stringBuilderX.Length > 0) {
                                stringBuilderX.Append(",");
                            }
                            stringBuilderX.Append(QuoteColumnName(columna));

                            if (stringBuilderV.Length > 0) {
                                stringBuilderV.Append(",");
                            }
                            stringBuilderV.Append(getUtcDateString);
                        }
                    }
                }
            }

            columna = subscriptionItem.UpdatedBy;
            if (!string.IsNullOrEmpty(columna)) {
                if (stringBuilderX.Length > 0) {
                    stringBuilderX.Append(",");
                }
                stringBuilderX.Append(QuoteColumnName(columna));
                string param = ParameterName("FT_SyncOriginatorID");
                if (stringBuilderV.Length > 0) {
                    stringBuilderV.Append(",");
                }
                stringBuilderV.Append(param);

                if (!insertCommand.Parameters.Contains(param)) {
                    DbParameter parameter = insertCommand.CreateParameter();
                    parameter.ParameterName = param;
                    parameter.DbType = this.Connection.GetDbType(this.TrackingFields[columna]);
                    insertCommand.Parameters.Add(parameter);
                }
            }

            columna = subscriptionItem.AnchorUpdated;
            if (!string.IsNullOrEmpty(columna)) {
                if (this.Connection.GetDbType(TrackingFields[columna]) == DbType.DateTime) {
                    // Busco el propertyName en la tabla de mapeo
                    string propertyName = syncAdapter.GetClientColumnFromServerColumn(columna);
                    if (!string.IsNullOrEmpty(propertyName)) {
                        // Obtengo el mappingItem actual
                        FTMappingItem mappingItem = mapping[propertyName];
                        if (!mappingItem.CanRead && mappingItem.Value != null && mappingItem.Value.ToString().ToUpper() == "GETUTCDATE()") {
                            if (stringBuilderX.Length > 0) {
                                stringBuilderX.Append(",");
                            }
                            stringBuilderX.Append(QuoteColumnName(columna));

                            if (stringBuilderV.Length > 0) {
                                stringBuilderV.Append(",");
                            }
                            stringBuilderV.Append(getUtcDateString);
                        }
                    }
                }
            }

            // The client-id column records which client wrote the row; the change filters later
            // use it to separate clients that share an originator.
            columna = subscriptionItem.ClientID;
            if (!string.IsNullOrEmpty(columna)) {
                if (stringBuilderX.Length > 0) {
                    stringBuilderX.Append(",");
                }
                stringBuilderX.Append(QuoteColumnName(columna));
                string param = ParameterName("sync_client_id");
                if (stringBuilderV.Length > 0) {
                    stringBuilderV.Append(",");
                }
                stringBuilderV.Append(param);

                if (!insertCommand.Parameters.Contains(param)) {
                    DbParameter parameter = insertCommand.CreateParameter();
                    parameter.ParameterName = param;
                    parameter.DbType = this.Connection.GetDbType(this.TrackingFields[columna]);
                    insertCommand.Parameters.Add(parameter);
                }
            }
            #endregion

            StringBuilder stringBuilder = new StringBuilder("INSERT INTO ");
            stringBuilder.Append(QuoteTableName(TableName));
            stringBuilder.Append(" (").Append(stringBuilderX.ToString()).Append(")");
            stringBuilder.Append(" VALUES (").Append(stringBuilderV.ToString()).Append(")");

            // Si tenemos columna identity, mandamos algo para que sea retornado
            if ((DbClient == FTDbClient.SqlServer || DbClient == FTDbClient.MySql) && !string.IsNullOrEmpty(IdentityColumnName)) {
                string identityParam = ParameterName(IdentityColumnName);
                // SQL Server assigns @@IDENTITY to an output parameter named after the identity
                // column. MySQL instead returns LAST_INSERT_ID() as a result column named after
                // it. For column Id on SQL Server the text ends with "; SELECT @Id = @@IDENTITY;".
                stringBuilder.Append("; SELECT ").Append(DbClient == FTDbClient.MySql ? $"{identityString} AS {QuoteColumnName(IdentityColumnName)};" : $"{identityParam} = {identityString};");

                DbParameter identityParameter = insertCommand.CreateParameter();
                identityParameter.ParameterName = identityParam;
                identityParameter.Direction = ParameterDirection.Output;
                // The output parameter gets a DbType only when the identity column is one of the
                // mapped data columns.
                if (DataColumns.ContainsKey(IdentityColumnName)) {
                    identityParameter.DbType = this.Connection.GetDbType(DataColumns[IdentityColumnName]);
                }
                insertCommand.Parameters.Add(identityParameter);
            }

            insertCommand.CommandType = CommandType.Text;
            insertCommand.CommandText = stringBuilder.ToString();

            stringBuilder.Length = 0;
            stringBuilder = null;

            syncAdapter.InsertCommand = insertCommand;
        }

        private void AddUpdateCommand(FTDbSyncAdapter syncAdapter)
        {
            if (PrimaryKeyList == null || PrimaryKeyList.Count == 0) {
                return;
            }

            var mapping = subscriptionItem.Mapping;

            DbCommand updateCommand = Connection.CreateCommand();
            StringBuilder stringBuilder = new StringBuilder();
            DbParameter parameter = null;

            foreach (string column in DataColumns.Keys) {
                // Key columns stay out of SET, so their parameter names cannot clash with the
                // WHERE parameters added later.
                if (!PrimaryKeyList.ContainsKey(column) && !TrackingFields.ContainsKey(column)) {

                    #region Item del Mapping

                    // Busco el propertyName en la tabla de mapeo
                    string propertyName = syncAdapter.GetClientColumnFromServerColumn(column);

                    // A column with no mapped client property is always included in the SET list.
                    if (!string.IsNullOrEmpty(propertyName)) {
                        // Obtengo el mappingItem actual
                        FTMappingItem mappingItem = mapping[propertyName];

                        // Agrego el dato al Update si:
                        // 1) el item de mapping es nulo
                        // 2) el item se puede leer (lo estoy enviando)
                        // 3) el item se puede escribir y contiene un valor distinto de nulo
                        if (mappingItem != null && !mappingItem.CanRead && mappingItem.Value == null) {
                            // A write-only item without a value would overwrite the server column
                            // with nothing from the client, so it is left out of SET.
                            continue;
                        }
                    }

                    #endregion

                    if (stringBuilder.Length > 0) {
                        stringBuilder.Append(",");
                    }

                    stringBuilder.Append(GetUpdateToken(column));

                    parameter = updateCommand.CreateParameter();
                    parameter.ParameterName = ParameterName(column);

                    if (subscriptionItem.Mapping[syncAdapter.GetClientColumnFromServerColumn(column)].ColumnType.ToUpper() == "DATE") {
                        parameter.DbType = DbType.Date;
                    }
                    else {
                        parameter.DbType = this.Connection.GetDbType(DataColumns[column]);
                    }

                    parameter.SourceColumn = column;
                    parameter.SourceVersion = DataRowVersion.Current;
                    updateCommand.Parameters.Add(parameter);
                }
            }

            #region Add sync tracking columns to the Update command

            // Añado columnas de seguimiento al comando Update
            string columna = subscriptionItem.UpdatedBy;
            if (!string.IsNullOrEmpty(columna)) {
                // The unprefixed name goes to GetUpdateToken, which adds the prefix itself; the
                // prefixed name is then used for the Contains check and the parameter.
                string param = "FT_SyncOriginatorID";

                if (stringBuilder.Length > 0) {
                    stringBuilder.Append(",");
                }
                stringBuilder.Append(GetUpdateToken(columna, param));
                param = ParameterName(param);

                if (!updateCommand.Parameters.Contains(param)) {
                    parameter = updateCommand.CreateParameter();
                    parameter.ParameterName = param;
                    parameter.DbType = this.Connection.GetDbType(TrackingFields[columna]);
                    updateCommand.Parameters.Add(parameter);
                }
            }

            columna = subscriptionItem.AnchorUpdated;
            if (!string.IsNullOrEmpty(columna)) {
                if (this.Connection.GetDbType(TrackingFields[columna]) == DbType.DateTime) {
                    // Busco el propertyName en la tabla de mapeo
                    string propertyName = syncAdapter.GetClientColumnFromServerColumn(columna);
                    if (!string.IsNullOrEmpty(propertyName)) {
                        // Obtengo el mappingItem actual
                        FTMappingItem mappingItem = mapping[propertyName];
                        // Uses the same rule as the INSERT: the update anchor becomes the
                        // database's UTC function only for a write-only DateTime mapping whose
                        // value is GETUTCDATE().
                        if (!mappingItem.CanRead && mappingItem.Value != null && mappingItem.Value.ToString().ToUpper() == "GETUTCDATE()") {
                            if (stringBuilder.Length > 0) {
                                stringBuilder.Append(",");
                            }
                            stringBuilder.Append(QuoteColumnName(columna)).Append(" = ").Append(getUtcDateString);
                        }
                    }
                }
            }

            columna = subscriptionItem.ClientID;
            if (!string.IsNullOrEmpty(columna)) {
                string param = "sync_client_id";

                if (stringBuilder.Length > 0) {
                    stringBuilder.Append(",");
                }
                stringBuilder.Append(GetUpdateToken(columna, param));
                param = ParameterName(param);

                if (!updateCommand.Parameters.Contains(param)) {
                    parameter = updateCommand.CreateParameter();
                    parameter.ParameterName = param;
                    parameter.DbType = this.Connection.GetDbType(TrackingFields[columna]);
                    updateCommand.Parameters.Add(parameter);
                }
            }

            #endregion

            StringBuilder statementBuilder = new StringBuilder("UPDATE ");
            statementBuilder.Append(QuoteTableName(TableName));
            statementBuilder.Append(" SET ").Append(stringBuilder.ToString());
            statementBuilder.Append(" WHERE ");

            int index = 0;
            foreach (string column in PrimaryKeyList.Keys) {
                if (index++ > 0) {
                    statementBuilder.Append(" AND ");
                }
                statementBuilder.Append(GetFilterToken(column));

                parameter = updateCommand.CreateParameter();
                parameter.ParameterName = ParameterName(column);

                parameter.DbType = this.Connection.GetDbType(DataColumns[column]);
                parameter.SourceColumn = column;
                // Original row values locate the row, so an update that changed a key on the
                // client still finds the server row by its old key.
                parameter.SourceVersion = DataRowVersion.Original;
                updateCommand.Parameters.Add(parameter);
            }

            updateCommand.CommandType = CommandType.Text;
            updateCommand.CommandText = statementBuilder.ToString();

            statementBuilder.Length = 0;
            statementBuilder = null;

            syncAdapter.UpdateCommand = updateCommand;
        }

        /// <summary>
        /// Adds one server-to-client column pairing for each mapping item that has a column name.
        /// When several items name the same server column, only the first pairing is kept; items
        /// without a column are ignored.
        /// </summary>
        private void AddColumnMappings(FTDbSyncAdapter syncAdapter)
        {
            var mapping = subscriptionItem.Mapping;
            if (mapping == null) {
                return;
            }

            // Recorro las parejas ClientColumn/ServerColumn
            foreach (FTMappingItem item in mapping) {
                if (!string.IsNullOrEmpty(item.ColumnName)) {
                    Microsoft.Synchronization.Data.Server.SyncColumnMapping syncColumnMapping =
                    new Microsoft.Synchronization.Data.Server.SyncColumnMapping(item.ColumnName, item.PropertyName);

                    // Agrego el regitro a la colección de relaciones si no se encuentra             
                    if (syncAdapter.ColumnMappings.IndexOfServerColumn(item.ColumnName) == -1) {
                        syncAdapter.ColumnMappings.Add(syncColumnMapping);
                    }
                }
            }
        }

        /// <summary>
        /// Assembles the adapter for the subscription. Column mappings go on first, then the
        /// identity, key and tracking data. Upload directions (Bidirectional, UploadOnly) get the
        /// DELETE, INSERT and UPDATE commands. Download directions (Bidirectional, DownloadOnly)
        /// get the three incremental SELECTs. Snapshot gets only the inserts SELECT. The two
        /// conflict SELECT commands are cleared in every case.
        /// </summary>
        public FTDbSyncAdapter CreateSyncAdapter()
        {
            FTDbSyncAdapter syncAdapter = new FTDbSyncAdapter(subscriptionItem.TableName);

            // Mapeo de campos
            AddColumnMappings(syncAdapter);

            // Parámetro identity
            syncAdapter.IdentityColumnName = IdentityColumnName;

            // PrimaryKeys
            syncAdapter.PrimaryKeyList = PrimaryKeyList;

            // Campos de tracking
            syncAdapter.TrackingFields = TrackingFields;

            // El Delete, Insert y Update son necesarios solo cuando se sube cambios (Bidirectional y UploadOnly)
            // MSDN: In the case of upload and download synchronization, InsertCommand, UpdateCommand, and DeleteCommand are used to apply changes.
            if (subscriptionItem.SyncDirection == Microsoft.Synchronization.Data.SyncDirection.Bidirectional ||
            subscriptionItem.SyncDirection == Microsoft.Synchronization.Data.SyncDirection.UploadOnly) {
                // These builders look up client columns through the adapter, so they run after
                // AddColumnMappings has filled its mappings.
                AddDeleteCommand(syncAdapter);
                AddInsertCommand(syncAdapter);
                AddUpdateCommand(syncAdapter);
            }

            // En caso de Download o Upload bidireccional agrego los comandos para obtener cambios incrementales.
            // MSDN: Caution: Note that although the Upload method calls select commands to get conflicts, the command is never executed. The command is added to the database by calling the DeriveCommandsFromSelectCommand method. 
            syncAdapter.SelectConflictDeletedRowsCommand = null;
            syncAdapter.SelectConflictUpdatedRowsCommand = null;

            if (subscriptionItem.SyncDirection == Microsoft.Synchronization.Data.SyncDirection.Bidirectional ||
            subscriptionItem.SyncDirection == Microsoft.Synchronization.Data.SyncDirection.DownloadOnly) {
                AddSelectIncrementalDeletesCommand(syncAdapter);
                AddSelectIncrementalInsertsCommand(syncAdapter);
                AddSelectIncrementalUpdatesCommand(syncAdapter);
            }

            // En caso de Snapshot
            // Como tengo los comandos "incrementales" con el filtro customizado por el cliente, la carga de inserts no esta de mas
            if (subscriptionItem.SyncDirection == Microsoft.Synchronization.Data.SyncDirection.Snapshot) {
                AddSelectIncrementalInsertsCommand(syncAdapter);
            }

            return syncAdapter;
        }

        /// <summary>
        /// Returns null when both authentication modes are None. Otherwise it returns a command
        /// that copies the subscription's user id into the sync_originator_id output: SQL Server
        /// assigns the output parameter, and other clients return a column of that name.
        /// </summary>
        public FTDbCommand CreateSelectClientIdCommand()
        {
            // Comando para obtener el SYNC_ORIGINATOR_ID en caso de que exista un filtro customizado
            FTDbCommand selectClientIdCommand = null;
            if (subscriptionItem.Authentication != FTAuthenticationMode.None ||
            subscriptionItem.WebServiceAuthentication != FTAuthenticationMode.None) {

                var sqlSelect = DbClient == FTDbClient.SqlServer ? "SELECT {0} = {1};" : "SELECT {1} AS sync_originator_id;";
                sqlSelect = string.Format(sqlSelect, ParameterName("sync_originator_id"), ParameterName("FT_SyncUserID"));
                selectClientIdCommand = Connection.CreateCommand(sqlSelect);
                selectClientIdCommand.CommandType = CommandType.Text;
                selectClientIdCommand.AddParameter(ParameterName("FT_SyncUserID"),
                DbType.Int32, subscriptionItem.UserID);
                selectClientIdCommand.AddParameter(ParameterName("sync_originator_id"),
                DbType.Int32, null).Direction = ParameterDirection.Output;
            }
            return selectClientIdCommand;
        }

        /// <summary>
        /// Builds the command that fixes a session's anchors. With BatchSize 0 it returns a single
        /// command that reads the new anchor: current UTC time, the SQL Server rowversion just
        /// below the lowest active one, or the highest integer anchor. The type of the created
        /// anchor in the adapter's tracking fields picks which. With batching it also fills
        /// cmdRowCount with a count of changes in the session window and makes the anchor command
        /// return the batch's lower and upper anchors and the number of batches.
        /// </summary>
        public FTDbCommand CreateSelectNewAnchorCommand(FTDbSyncAdapter syncAdapter, out FTDbCommand cmdRowCount)
        {
            cmdRowCount = null;
            var conn = this.Connection;
            var selectNewAnchorCommand = conn.CreateCommand(null);
            cmdRowCount = conn.CreateCommand(null);

            // The type stays object when the adapter does not track the created-anchor column; on
            // the single-anchor path that ends in NotImplementedException.
            Type typeAnchor = typeof(object);
            if (syncAdapter.TrackingFields.ContainsKey(subscriptionItem.AnchorCreated)) {
                typeAnchor = syncAdapter.TrackingFields[subscriptionItem.AnchorCreated];
            }

            var qTableName = QuoteTableName(subscriptionItem.TableName);

            var qAnchorCreatedBy = QuoteColumnName(subscriptionItem.CreatedBy);
            var qAnchorCreated = QuoteColumnName(subscriptionItem.AnchorCreated);
            var qAnchorUpdatedBy = QuoteColumnName(subscriptionItem.UpdatedBy);
            var qanchorUpdated = QuoteColumnName(subscriptionItem.AnchorUpdated);
            var qAnchorDeletedBy = QuoteColumnName(subscriptionItem.DeletedBy);
            var qanchorDeleted = QuoteColumnName(subscriptionItem.AnchorDeleted);
            var qTrackingClient = QuoteColumnName(subscriptionItem.ClientID);

            var takeNumber = this.BatchSize;
            var initialized = SyncInitialized;

            #region Full Sync / Add Anchor

            // In this branch cmdRowCount is returned as an empty command with no text.
            if (takeNumber == 0) {
                string param = ParameterName("sync_new_received_anchor");
                if (typeAnchor == typeof(DateTime)) {
                    if (DbClient == FTDbClient.SqlServer) {
                        selectNewAnchorCommand.CommandText = $"SELECT {param} = {getUtcDateString}";
                        selectNewAnchorCommand.AddParameter(param, DbType.DateTime).Direction = ParameterDirection.Output;
                    }
                    else {
                        selectNewAnchorCommand.CommandText = string.Format("SELECT {0} AS {1}", getUtcDateString, "sync_new_received_anchor");
                    }
                }
                else if (typeAnchor == typeof(Byte[])) { // Timestamp
                    if (DbClient == FTDbClient.SqlServer) {
                        // min_active_rowversion() - 1 is the highest rowversion that no open
                        // transaction can still produce below. The 8-byte Binary output parameter
                        // matches a rowversion value.
                        selectNewAnchorCommand.CommandText = string.Format("SELECT {0} = min_active_rowversion() - 1", param);
                    }
                    else {
                        // Byte-array anchors are supported only on SQL Server in the single-anchor
                        // path.
                        throw new FTException("Not Implemented.");
                    }
                    selectNewAnchorCommand.AddParameter(param, DbType.Binary, 8).Direction = ParameterDirection.Output;
                }
                else if (typeAnchor == typeof(Int32) || typeAnchor == typeof(Int64)) {
                    if (DbClient == FTDbClient.SqlServer) {
                        selectNewAnchorCommand.CommandText = string.Format($"SELECT {param} = MAX({qAnchorCreated}) FROM {qTableName}");
                        selectNewAnchorCommand.AddParameter(param, typeAnchor, sizeof(Int64)).Direction = ParameterDirection.Output;
                    }
                    else {
                        // Non-SQL Server clients call a database function named ft_activerowid
                        // from DUAL; the function name goes through identifier quoting.
                        selectNewAnchorCommand.CommandText = string.Format("SELECT {0} AS {1} FROM {2}", QuoteColumnName("ft_activerowid") + "()", "sync_new_received_anchor", "DUAL;");
                    }
                }
                else {
                    throw new NotImplementedException("FTDbServerSyncProvider.CreateSelectNewAnchorCommand(): " + typeAnchor.ToString());
                }
                return selectNewAnchorCommand;
            }
            #endregion

            #region  BeginSession
            /*
             Implement the logic that returns the upper limit for anchor values that are used for change enumeration in 
             a synchronization session. The synchronization engine uses this value to enumerate the changes and filters 
             out changes for which anchor values are larger than this value.
             */
            StringBuilder stringBuilder_Server;
            // Creo el Where clause para obtener los cambios en este servidor
            this.AddServerFilter(out stringBuilder_Server, new List<DbCommand> { selectNewAnchorCommand, cmdRowCount });
            var serverFilter = stringBuilder_Server.ToString();
            string filter = "";
            if (string.IsNullOrEmpty(qTrackingClient)) {
                // Same insert condition as GetSyncFilterForIncrementalInserts, but the upper bound
                // is the session's upper anchor instead of the new received anchor.
                filter = string.Format("({0} = {1}) AND ({2} < {1} AND {1} <= {3})",
                qAnchorCreated,
                qanchorUpdated,
                ParameterName("sync_last_received_anchor"),
                ParameterName("FT_SessionUpperAnchor"));
                if (initialized) {
                    filter += string.Format(" AND (({0} <> {1}))",
                    qAnchorCreatedBy, ParameterName("FT_SyncOriginatorID"));
                }
            }
            else {
                filter = string.Format("({0} = {1}) AND ({2} < {1} AND {1} <= {3})",
                qAnchorCreated,
                qanchorUpdated,
                ParameterName("sync_last_received_anchor"),
                ParameterName("FT_SessionUpperAnchor"));
                if (initialized) {
                    filter = filter + string.Format(" AND (({0} <> {2}) OR ({0} = {2} AND ({1} <> {3} OR {1} IS NULL)))",
                    qAnchorCreatedBy,
                    qTrackingClient,
                    ParameterName("FT_SyncOriginatorID"),
                    ParameterName("sync_client_id"));
                }
            }

            var filterClause_InsertedAfterLastSync_ItemN = filter;

            StringBuilder stringBuilder_Tracking;

            // Campos de Tracking - Updated After Last Sync
            filter = "";
            if (string.IsNullOrEmpty(qTrackingClient)) {
                filter = string.Format("({0} <> {1}) AND ({2} < {1} AND {1} <= {3})",
                qAnchorCreated,
                qanchorUpdated,
                ParameterName("sync_last_received_anchor"),
                ParameterName("FT_SessionUpperAnchor"));
                if (initialized) {
                    filter = filter + string.Format(" AND ({0} <> {1})",
                    qAnchorUpdatedBy,
                    ParameterName("FT_SyncOriginatorID"));
                }
            }
            else {
                filter = string.Format("({0} <> {1}) AND ({2} < {1} AND {1} <= {3})",
                qAnchorCreated,
                qanchorUpdated,
                ParameterName("sync_last_received_anchor"),
                ParameterName("FT_SessionUpperAnchor"));
                if (initialized) {
                    // Unlike the update filter used for the data query, this one tests the creator
                    // and client-id columns against the originator; the created-anchor argument at
                    // index 1 is not referenced.
                    filter = filter + string.Format(" AND (({0} <> {4}) OR ({0} = {4} AND ({3} <> {5} OR {3} IS NULL)))",
                    qAnchorUpdatedBy,
                    qAnchorCreated,
                    qAnchorCreatedBy,
                    qTrackingClient,
                    ParameterName("FT_SyncOriginatorID"),
                    ParameterName("sync_client_id"));
                }
            }

            var filterClause_UpdatedAfterLastSync_ItemN = filter;

            // Campos de Seguimiento - Delete Filter
            filter = "";
            // The delete filter stays empty unless both the delete anchor and deleted-by columns
            // are configured; the tombstone branch of the union below is added under the same
            // condition.
            if (!string.IsNullOrEmpty(qanchorDeleted)
            && !string.IsNullOrEmpty(qAnchorDeletedBy)) {
                if (string.IsNullOrEmpty(qTrackingClient)) {
                    filter = string.Format("({1} < {0} AND {0} <= {2})",
                    qanchorDeleted,
                    ParameterName("sync_last_received_anchor"),
                    ParameterName("FT_SessionUpperAnchor"));
                    if (initialized) {
                        filter = string.Format("({2} < {0} AND {0} <= {3}) AND ({1} <> {4})",
                        qanchorDeleted,
                        qAnchorDeletedBy,
                        ParameterName("sync_last_received_anchor"),
                        ParameterName("FT_SessionUpperAnchor"),
                        ParameterName("FT_SyncOriginatorID"));
                    }
                }
                else {
                    filter = string.Format("({1} < {0} AND {0} <= {2})",
                    qanchorDeleted,
                    ParameterName("sync_last_received_anchor"),
                    ParameterName("FT_SessionUpperAnchor"));
                    if (initialized) {
                        filter = string.Format("({3} < {0} AND {0} <= {4}) AND (({1} <> {5}) OR ({1} = {5} AND ({2} <> {6} OR {2} IS NULL)))",
                        qanchorDeleted,
                        qAnchorDeletedBy,
                        qTrackingClient,
                        ParameterName("sync_last_received_anchor"),
                        ParameterName("FT_SessionUpperAnchor"),
                        ParameterName("FT_SyncOriginatorID"),
                        ParameterName("sync_client_id"));
                    }
                }
            }

            string filterClause_DeletedAfterLastSync_ItemN = filter;

            // Se arma el where con todas las columnas de tracking
            if (!string.IsNullOrEmpty(serverFilter)) {
                // Ensures the server conditions join the change filter with AND; an empty server
                // filter leaves the change filter alone.
                serverFilter += " AND ";
            }

            // Only argument {2} of the second and fourth Format calls appears in the text, so each
            // piece is just the filter plus a space. The result is "SELECT <upd> AS Anchor FROM
            // <T> WHERE <server AND inserted> UNION SELECT <upd> AS Anchor FROM <T> WHERE <server
            // AND updated> ". UNION removes duplicate anchor values across both branches.
            stringBuilder_Tracking = new StringBuilder(
            string.Format("SELECT {0} AS Anchor FROM {1} WHERE ", qanchorUpdated, qTableName) +
            string.Format("{2} ", qanchorUpdated, qTableName, serverFilter + filterClause_InsertedAfterLastSync_ItemN) +
            "UNION " +
            string.Format("SELECT {0} AS Anchor FROM {1} WHERE ", qanchorUpdated, qTableName) +
            string.Format("{2} ", qanchorUpdated, qTableName, serverFilter + filterClause_UpdatedAfterLastSync_ItemN));

            if (!string.IsNullOrEmpty(qanchorDeleted)
            && !string.IsNullOrEmpty(qAnchorDeletedBy)) {
                // Tombstone anchors join the union without the server filter, because the
                // tombstone branch uses only the delete filter.
                stringBuilder_Tracking.Append(
                "UNION " +
                string.Format("SELECT {0} AS Anchor FROM {1} WHERE ", qanchorDeleted, QuoteTableName(subscriptionItem.TableName + "_Tombstone")) +
                string.Format("{2} ", qanchorDeleted, subscriptionItem.TableName + "_Tombstone", filterClause_DeletedAfterLastSync_ItemN)
                );
            }

            string selectRowCountCommand = "SELECT COUNT(*) FROM ({0}) AS A";
            // Textual replacement swaps the last-received parameter for the session's lower
            // anchor, so the count covers the whole session window rather than only what follows
            // the last batch. For example, @sync_last_received_anchor becomes
            // @FT_SessionLowerAnchor throughout.
            var sessionTrackingSelect = stringBuilder_Tracking.ToString().Replace(ParameterName("sync_last_received_anchor"), ParameterName("FT_SessionLowerAnchor"));
            selectRowCountCommand = string.Format(selectRowCountCommand, sessionTrackingSelect);
            cmdRowCount.CommandText = selectRowCountCommand;
            // The originator parameter is added untyped, and only when the filters reference it,
            // which happens only for initialized subscriptions.
            if (initialized) {
                var parameterSyncOriginatorId = cmdRowCount.CreateParameter();
                parameterSyncOriginatorId.ParameterName = ParameterName("FT_SyncOriginatorID");

                cmdRowCount.Parameters.Add(parameterSyncOriginatorId);
            }
            if (!string.IsNullOrEmpty(subscriptionItem.ClientID)) {
                cmdRowCount.AddParameter(ParameterName("sync_client_id"), this.TrackingFields[subscriptionItem.ClientID]);
            }

            #endregion

            #region GetAnchor & Num
            if (typeAnchor == typeof(Byte[])) {
                // Binary anchors get an explicit size of 8 to fit rowversion values.
                cmdRowCount.AddParameter(ParameterName("FT_SessionLowerAnchor"), typeAnchor, 8);
                cmdRowCount.AddParameter(ParameterName("FT_SessionUpperAnchor"), typeAnchor, 8);
            }
            else {
                cmdRowCount.AddParameter(ParameterName("FT_SessionLowerAnchor"), typeAnchor);
                cmdRowCount.AddParameter(ParameterName("FT_SessionUpperAnchor"), typeAnchor);
            }

            // If the batch holds no anchors, MIN and MAX are NULL: the lower result falls back to
            // the last received anchor and the upper one to the session's upper anchor.
            var min_sync_new_received_anchor = $"COALESCE(MIN(Anchor), {ParameterName("sync_last_received_anchor")})";
            var max_sync_new_received_anchor = $"COALESCE(MAX(Anchor), {ParameterName("FT_SessionUpperAnchor")})";

            // For DateTime anchors the fallbacks become a fixed minimum DateTime parameter and the
            // database's current UTC time.
            if (typeAnchor == typeof(DateTime)) {
                min_sync_new_received_anchor = $"COALESCE(MIN(Anchor), {ParameterName("FT_MinTime")})";
                max_sync_new_received_anchor = $"COALESCE(MAX(Anchor), {getUtcDateString})";
                selectNewAnchorCommand.AddParameter(ParameterName("FT_MinTime"), DbType.DateTime, new DateTime(1753, 1, 1, 0, 0, 0));
            }

            var rowCountCommandText = cmdRowCount.CommandText;
            var select_Anchor_Table = "SELECT {0} Anchor FROM ({1}) AS A ORDER BY Anchor ASC {2}";
            // Keeps only the first BatchSize anchors in ascending order. On SQL Server with batch
            // size 100 this is "SELECT TOP 100 Anchor FROM (...) AS A ORDER BY Anchor ASC ", and
            // on MySQL the same with "LIMIT 100" at the end.
            select_Anchor_Table = string.Format(select_Anchor_Table, rowCountString, stringBuilder_Tracking.ToString(), rowCountStringMySql);

            if (DbClient == FTDbClient.SqlServer) {
                // The batch count is the session row count divided by the batch size, plus one,
                // whenever the lower anchor is below the upper one. With 250 changes and batch
                // size 100, SQL Server integer division gives 250 / 100 + 1 = 3 batches. With no
                // changes the count is 0 and the result is 1.
                var select_Anchor_Take = "SELECT {0} = {3}, {1} = {4}, {2} = CASE WHEN ({3} < {4}) THEN ({6}) / {5} + 1 ELSE 1 END FROM ({7}) AS Anchors";
                select_Anchor_Take = string.Format(select_Anchor_Take,
                ParameterName("sync_max_received_anchor"),
                ParameterName("sync_new_received_anchor"),
                ParameterName("sync_batch_count"),
                min_sync_new_received_anchor,
                max_sync_new_received_anchor,
                ParameterName("sync_batch_size"),
                rowCountCommandText,
                select_Anchor_Table);
                selectNewAnchorCommand.CommandText = select_Anchor_Take;
            }
            else {
                // Other clients return the three results as named columns instead of output
                // parameters, and FLOOR keeps the division whole: FLOOR(250 / 100) + 1 = 3.
                var select_Anchor_Take = "SELECT {3} AS {0}, {4} AS {1}, CASE WHEN ({3} < {4}) THEN FLOOR(({6}) / {5}) + 1 ELSE 1 END AS {2} FROM ({7}) AS Anchors";
                select_Anchor_Take = string.Format(select_Anchor_Take,
                "sync_max_received_anchor",
                "sync_new_received_anchor",
                "sync_batch_count",
                min_sync_new_received_anchor,
                max_sync_new_received_anchor,
                ParameterName("sync_batch_size"),
                rowCountCommandText,
                select_Anchor_Table);
                selectNewAnchorCommand.CommandText = select_Anchor_Take;
            }

            if (typeAnchor == typeof(Byte[])) {
                selectNewAnchorCommand.AddParameter(ParameterName("sync_last_received_anchor"), typeAnchor, 8);
                selectNewAnchorCommand.AddParameter(ParameterName("sync_batch_size"), DbType.Int32);
                selectNewAnchorCommand.AddParameter(ParameterName("sync_max_received_anchor"), typeAnchor, 8).Direction = ParameterDirection.Output;
                selectNewAnchorCommand.AddParameter(ParameterName("sync_new_received_anchor"), typeAnchor, 8).Direction = ParameterDirection.Output;
                // The batch count is InputOutput rather than Output, so a value passed in is sent
                // with the command.
                selectNewAnchorCommand.AddParameter(ParameterName("sync_batch_count"), DbType.Int32).Direction = ParameterDirection.InputOutput;
                if (initialized) {
                    DbParameter param = selectNewAnchorCommand.CreateParameter();
                    param.ParameterName = ParameterName("FT_SyncOriginatorID");
                    selectNewAnchorCommand.Parameters.Add(param);
                }
                if (!string.IsNullOrEmpty(subscriptionItem.ClientID)) {
                    selectNewAnchorCommand.AddParameter(ParameterName("sync_client_id"), this.TrackingFields[subscriptionItem.ClientID]);
                }

                // The embedded count query references the session's lower and upper anchors, so
                // the anchor command needs them too, sized like the other binary anchors.
                selectNewAnchorCommand.AddParameter(ParameterName("FT_SessionLowerAnchor"), typeAnchor, 8);
                selectNewAnchorCommand.AddParameter(ParameterName("FT_SessionUpperAnchor"), typeAnchor, 8);
            }
            else {
                selectNewAnchorCommand.AddParameter(ParameterName("sync_last_received_anchor"), typeAnchor);
                selectNewAnchorCommand.AddParameter(ParameterName("sync_batch_size"), DbType.Int32);
                selectNewAnchorCommand.AddParameter(ParameterName("sync_max_received_anchor"), typeAnchor).Direction = ParameterDirection.Output;
                selectNewAnchorCommand.AddParameter(ParameterName("sync_new_received_anchor"), typeAnchor).Direction = ParameterDirection.Output;
                selectNewAnchorCommand.AddParameter(ParameterName("sync_batch_count"), DbType.Int32).Direction = ParameterDirection.InputOutput;
                if (initialized) {
                    DbParameter param = selectNewAnchorCommand.CreateParameter();
                    param.ParameterName = ParameterName("FT_SyncOriginatorID");
                    selectNewAnchorCommand.Parameters.Add(param);
                }
                if (!string.IsNullOrEmpty(subscriptionItem.ClientID)) {
                    selectNewAnchorCommand.AddParameter(ParameterName("sync_client_id"), this.TrackingFields[subscriptionItem.ClientID]);
                }

                selectNewAnchorCommand.AddParameter(ParameterName("FT_SessionLowerAnchor"), typeAnchor);
                selectNewAnchorCommand.AddParameter(ParameterName("FT_SessionUpperAnchor"), typeAnchor);
            }
            #endregion

            return selectNewAnchorCommand;
        }

        /// <summary>
        /// Alternative anchor command that calls the ft_getnewanchor stored procedure. It passes
        /// three source values and reads back the batch's lower anchor, upper anchor and batch
        /// count, all as 64-bit anchors except the 32-bit counts.
        /// </summary>
        public FTDbCommand CreateSelectNewAnchorCommand_2(FTDbSyncAdapter syncAdapter)
        {
            FTDbCommand selectNewAnchorCommand = Connection.CreateCommand("ft_getnewanchor");
            selectNewAnchorCommand.CommandType = CommandType.StoredProcedure;
            selectNewAnchorCommand.AddParameter(ParameterName("sync_max_received_anchor_src"), DbType.Int64);
            selectNewAnchorCommand.AddParameter(ParameterName("sync_new_received_anchor_src"), DbType.Int64);
            selectNewAnchorCommand.AddParameter(ParameterName("sync_batch_count_src"), DbType.Int32);
            selectNewAnchorCommand.AddParameter(ParameterName("sync_max_received_anchor"), DbType.Int64).Direction = ParameterDirection.Output;
            selectNewAnchorCommand.AddParameter(ParameterName("sync_new_received_anchor"), DbType.Int64).Direction = ParameterDirection.Output;
            selectNewAnchorCommand.AddParameter(ParameterName("sync_batch_count"), DbType.Int32).Direction = ParameterDirection.Output;

            return selectNewAnchorCommand;
        }


        /// <summary>
        /// Builds the same AND-joined server filter text as GetServerFilter, without alias
        /// qualification, and adds each filter's parameter directly to every given command. Each
        /// command gets its own parameter object, because ADO.NET parameter collections such as
        /// SqlClient's reject a parameter already owned by another collection.
        /// </summary>
        public void AddServerFilter(out StringBuilder filterClause, List<DbCommand> commands)
        {
            var conn = this.Connection;
            // Resultado
            filterClause = new StringBuilder();

            foreach (FTSubscriptionFilter filter in subscriptionItem.ServerFilters) {
                if (!string.IsNullOrEmpty(filter.ColumnName)) {
                    // Analizo si el parametro es UserID o Customizado
                    if (filter.Value.ToString().ToUpper() == "USERID") {
                        // As in GetServerFilter, the user-id parameter is added as Int32 without a
                        // value for the caller to set.
                        string parameterName = ParameterName("FT_SyncUserID");

                        if (filterClause.Length > 0) {
                            filterClause.Append(" AND ");
                        }
                        filterClause.Append("(").Append(QuoteColumnName(filter.ColumnName)).Append(filter.Operation).Append(parameterName).Append(")");
                        foreach (DbCommand cmd in commands) {
                            cmd.Parameters.Add(conn.CreateDbParameter(parameterName, System.Data.DbType.Int32));
                        }
                    }
                    else {
                        string parameterName = ParameterName(filter.ColumnName);
                        DbType valor_dbtype = System.Data.DbType.String;
                        object valor_value = Convert.ToString(filter.Value);

                        try {
                            if (filter.Type != null) {
                                if (filter.Type == typeof(Guid)) { // http://msdn.microsoft.com/es-ar/library/system.data.dbtype(v=vs.90).aspx
                                    valor_dbtype = System.Data.DbType.Guid;
                                    valor_value = new Guid(Convert.ToString(filter.Value));
                                }
                                else {
                                    // Typing follows GetServerFilter: the DbType is parsed from
                                    // the type name, Guid is parsed separately, and any failure
                                    // falls back to a String holding the value's text.
                                    valor_dbtype = (System.Data.DbType)Enum.Parse(typeof(System.Data.DbType), filter.Type.Name, true);
                                    valor_value = Convert.ChangeType(filter.Value, filter.Type);
                                }
                            }
                        }
                        catch {
                            valor_dbtype = System.Data.DbType.String;
                            valor_value = Convert.ToString(filter.Value);
                        }

                        if (filterClause.Length > 0) {
                            filterClause.Append(" AND ");
                        }
                        filterClause.Append("(").Append(QuoteColumnName(filter.ColumnName)).Append(filter.Operation).Append(parameterName).Append(")");
                        foreach (DbCommand cmd in commands) {
                            cmd.Parameters.Add(conn.CreateDbParameter(parameterName, valor_dbtype, null, valor_value));
                        }
                    }
                }
            }
            conn = null;
        }


        /// <returns>null to ignore attachments</returns>
        public DbCommand PrepareAttachmentsForSynchronization(FTDbSyncAdapter parentSyncAdapter, DbCommand command)
        {
            FTSubscriptionAttachment attachments = subscriptionItem.Attachment;
            if (attachments == null)
                return null;

            var parentSelectClause = "SELECT {0} FROM {1} A INNER JOIN ({2}) B ON {3}";
            var selectClauseColumns = new List<string>();

            // Armo el Select con las columnas a obtener
            var mapping = attachments.Mapping;
            foreach (FTMappingItem item in mapping) {
                if (!string.IsNullOrEmpty(item.ColumnName)) {
                    selectClauseColumns.Add(QuoteColumnName(item.ColumnName, "A"));
                }
            }

            // Armo el From del SQl principal            
            string fromClauseParent = QuoteTableName(attachments.TableName);

            // Armo la subconsulta que obtiene los registros que fueron enviados del cliente
            string commandText = command.CommandText;
            // SQL Server rejects ORDER BY inside a derived table unless TOP is present, and the
            // parent select may end with an ORDER BY. Every "SELECT " in the text is rewritten,
            // and the StartsWith check keeps an already prefixed command from being prefixed
            // twice.
            if (!commandText.ToUpper().StartsWith("SELECT TOP 100 PERCENT ")) {
                commandText = commandText.Replace("SELECT ", "SELECT TOP 100 PERCENT ");
            }

            // Armo el Join con los campos de la tabla principal
            StringBuilder joinClauseBuilder = new StringBuilder();
            // The join template uses bracket quoting directly and the same column name on both
            // sides.
            string joinClause = "([A].[{0}] = [B].[{1}])";

            #region Join

            DataColumn[] pk = null;
            DataTable syncTable = new DataTable(subscriptionItem.TableName);
            // The parent adapter fills a fresh table so its primary key can be read; each key
            // column becomes one join condition.
            parentSyncAdapter.FillSchema(syncTable, this.Connection.Connection);
            pk = syncTable.PrimaryKey;
            foreach (DataColumn column in pk) {
                string propertyName = column.ColumnName;
                // The comparison uses the bracketed [A].[column] form that QuoteColumnName
                // produces with bracket quoting. When the key column is not among the selected
                // attachment columns, its server column name is looked up from the parent's
                // client-column mapping.
                if (!selectClauseColumns.Contains(string.Format("[A].[{0}]", column.ColumnName))) {
                    int columnIndex = parentSyncAdapter.ColumnMappings.IndexOfClientColumn(column.ColumnName);
                    propertyName = parentSyncAdapter.ColumnMappings[columnIndex].ServerColumn;
                }
                if (joinClauseBuilder.Length > 0) {
                    joinClauseBuilder.Append(" AND ");
                }
                joinClauseBuilder.Append(string.Format(joinClause, propertyName, propertyName));
            }
            #endregion

            parentSelectClause = string.Format(parentSelectClause,
            string.Join(",", selectClauseColumns.ToArray()), fromClauseParent, commandText, joinClauseBuilder.ToString());

            var selectCommand = Connection.CreateCommand(parentSelectClause);

            foreach (DbParameter param in command.Parameters) {
                // Only name and type are carried over; the caller binds values on the new command
                // before running it.
                selectCommand.AddParameter(param.ParameterName, param.DbType);
            }

            return selectCommand;
        }
        #endregion
    }
}
