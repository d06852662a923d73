/*
 * Exercises FTDbServerSyncProvider against the MySQL database named by the sample
 * DraraNia.exe.config, which it finds by walking up from the test binaries. Each instance
 * generates a tag GUID that serves as the CompanyName of its rows, the value of the server filter
 * on CompanyName, and the sync client id. Insert adds rows and records their IDs; Dispose adds the
 * IDs of any other rows carrying the tag and deletes all of them along with their tombstones.
 * Tests build the provider from the sample subscription's Contacts item and then call GetSchema,
 * call GetChanges with anchors and batch counts, or call ApplyChanges with a DataSet whose row
 * states stand for inserts, updates and deletes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.IO;
using JaldaRel.Server.Synchronization;
using JaldaRel.Subscriptions;
using Microsoft.Synchronization.Data;
using MySql.Data.MySqlClient;
using Xunit;

namespace DraraNia.Tests.Server
{
    /// <summary>
    /// FTDbServerSyncProvider over the shipped schema (Database/03_Sample.sql) and the sample subscription.
    /// Each test marks its rows with its own CompanyName and a server filter on it, and removes them afterwards.
    /// </summary>
    public class FTDbServerSyncProviderTests : IDisposable
    {
        /// <summary>
        /// Static, so the directory walk runs once for the class, not once per test.
        /// </summary>
        private static readonly string Configuration = FindConfiguration();
        /// <summary>
        /// TagGuid parses this string back, so the CompanyName tag and the client id carry the same
        /// 32 hex digits.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N");
        private readonly string connectionString;
        /// <summary>
        /// IDs of rows created by Insert, kept as the objects the reader returned.
        /// </summary>
        private readonly List<object> ids = new List<object>();

        public FTDbServerSyncProviderTests()
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = Path.Combine(Configuration, "DraraNia.exe.config");
            // If the file has no Default entry, the indexer returns null and the property access
            // throws.
            connectionString = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings["Default"].ConnectionString;
        }

        public void Dispose()
        {
            // Rows uploaded through the provider were not created by Insert, so they are found
            // here by their tag; a row a test already deleted just makes its DELETE affect
            // nothing.
            ids.AddRange(Sql("SELECT ID FROM Contacts WHERE CompanyName = @p0", tag));
            foreach (object id in ids) {
                Sql("DELETE FROM Contacts WHERE ID = @p0", id);
                // Tombstones use the same ID, so each row's tombstone is removed too.
                Sql("DELETE FROM Contacts_Tombstone WHERE ID = @p0", id);
            }
        }

        private Guid TagGuid
        {
            get { return new Guid(tag); }
        }

        private static string FindConfiguration()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "DraraNia", "Configuration"))) {
                // TrimEnd is needed because GetDirectoryName of a path ending in a separator
                // returns the same directory, and the loop would never move up.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(dir, "DraraNia", "Configuration");
        }

        private object[] Sql(string text, params object[] values)
        {
            List<object> result = new List<object>();
            using (MySqlConnection connection = new MySqlConnection(connectionString)) {
                connection.Open();
                MySqlCommand command = new MySqlCommand(text, connection);
                for (int i = 0; i < values.Length; i++) {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                using (MySqlDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        result.Add(reader.GetValue(0));
                    }
                }
            }
            return result.ToArray();
        }

        private int Insert(string firstName, string companyName, DateTime? anchor)
        {
            // A null anchor makes COALESCE fall back to the server's current UTC time, so the row
            // looks just changed; a fixed old date places it before any anchor handed out during
            // the test.
            Sql("INSERT INTO Contacts (FirstName, CompanyName, AnchorCreated, AnchorUpdated) VALUES (@p0, @p1, COALESCE(@p2, UTC_TIMESTAMP()), COALESCE(@p2, UTC_TIMESTAMP()))", firstName, companyName, anchor);
            // The row is found again by FirstName and CompanyName, so that pair must be unique
            // within a test; [0] throws if nothing was found.
            ids.Add(Sql("SELECT ID FROM Contacts WHERE FirstName = @p0 AND CompanyName = @p1", firstName, companyName)[0]);
            // Convert is used because the reader's value type depends on the column type.
            return Convert.ToInt32(ids[ids.Count - 1]);
        }

        /// <summary>The sample's Contacts item, on the sample's Default connection, filtered on this test's rows.</summary>
        private FTDbServerSyncProvider Provider(int batchSize)
        {
            return new FTDbServerSyncProvider(Item(batchSize));
        }

        private FTSubscriptionItem Item(int batchSize)
        {
            FTSubscriptions subscriptions = new FTSubscriptions();
            // The sample file is loaded on each call, so every provider gets its own item and
            // filters.
            subscriptions.Add(Path.Combine(Configuration, "Subscriptions", "Sample.xml"));
            // Find returns null when the subscription has no Contacts item, and the next line then
            // throws.
            FTSubscriptionItem item = subscriptions["Sample"].SubItems.Find(i => i.Name == "Contacts");
            item.Mapping = new FTMapping(Path.Combine(Configuration, "Mappings", item.MappingName + ".xml"));
            item.Connection = new FTConnection(new ConnectionStringSettings("Default", connectionString, "MySql.Data.MySqlClient"), null);
            // Restricts the provider's rows to those whose CompanyName equals this instance's tag.
            item.ServerFilters.Add(new FTSubscriptionFilter("CompanyName", "String", FTFilterOperator.Equals, tag));
            // Tests pass 0 to get all changes at once; ChangesInBatches passes 2.
            item.BatchSize = batchSize;
            return item;
        }

        /// <summary>
        /// Describes one bidirectional table; a null anchor asks for every matching row, and a
        /// previous NewAnchor asks for changes since that call.
        /// </summary>
        private static SyncGroupMetadata Metadata(SyncAnchor lastReceived)
        {
            SyncGroupMetadata metadata = new SyncGroupMetadata();
            metadata.GroupName = "Group #1";
            SyncTableMetadata table = new SyncTableMetadata();
            table.TableName = "Contacts";
            table.SyncDirection = SyncDirection.Bidirectional;
            table.LastReceivedAnchor = lastReceived;
            metadata.TablesMetadata.Add(table);
            return metadata;
        }

        private SyncSession Session()
        {
            return Session(TagGuid);
        }

        private SyncSession Session(Guid clientId)
        {
            SyncSession session = new SyncSession();
            session.ClientId = clientId;
            // The sync user parameter must be present but is left null.
            session.SyncParameters.Add("@FT_SyncUserID", null);
            return session;
        }

        /// <summary>
        /// Added and modified rows are named by FirstName; deleted rows have no current values, so
        /// their ServerID is read from the Original version, for example "42". The sort makes the
        /// result independent of the provider's row order.
        /// </summary>
        private static List<string> Names(DataTable table, DataRowState state)
        {
            List<string> names = new List<string>();
            foreach (DataRow row in table.Rows) {
                if (row.RowState == state && state != DataRowState.Deleted) {
                    names.Add((string)row["FirstName"]);
                }
                else if (row.RowState == state) {
                    names.Add(Convert.ToString(row["ServerID", DataRowVersion.Original]));
                }
            }
            names.Sort();
            return names;
        }

        [Fact]
        public void SchemaOfSubscriptionTable()
        {
            using (FTDbServerSyncProvider provider = Provider(0)) {
                SyncSchema schema = provider.GetSchema(new Collection<string> { "Contacts" }, null);
                SyncSchemaTable table = schema.Tables["Contacts"];
                // The server's ID is exposed as the key column ServerID, and ClientID is kept out
                // of the client schema.
                Assert.Equal(new[] { "ServerID" }, table.PrimaryKey);
                Assert.True(table.Columns.Contains("BusinessTelephoneNumber"));
                Assert.True(table.Columns.Contains("AnchorUpdated"));
                Assert.False(table.Columns.Contains("ClientID"));
            }
        }

        [Fact]
        public void ServerChangesSinceAnchor()
        {
            DateTime old = new DateTime(2000, 1, 1);
            Insert("Kept", tag, old);
            int updated = Insert("Updated", tag, old);
            int deleted = Insert("Deleted", tag, old);
            // This row is outside the filter; its later delete still leaves a tombstone, which is
            // why deletes are checked with Contains.
            int other = Insert("Other", tag + "x", null);
            using (FTDbServerSyncProvider provider = Provider(0)) {
                SyncContext first = provider.GetChanges(Metadata(null), Session());
                // With no last anchor, every row matching the filter comes back as Added, even
                // rows dated long ago.
                Assert.Equal(new List<string> { "Deleted", "Kept", "Updated" }, Names(first.DataSet.Tables["Contacts"], DataRowState.Added));

                // MySQL DATETIME keeps whole seconds, so waiting over a second puts the following
                // changes after the first anchor.
                System.Threading.Thread.Sleep(1100);
                Sql("UPDATE Contacts SET LastName = 'Changed' WHERE ID = @p0", updated);
                Sql("DELETE FROM Contacts WHERE ID = @p0", deleted);
                Insert("New", tag, null);
                Sql("DELETE FROM Contacts WHERE ID = @p0", other);

                SyncContext second = provider.GetChanges(Metadata(first.NewAnchor), Session());
                DataTable changes = second.DataSet.Tables["Contacts"];
                Assert.Equal(new List<string> { "New" }, Names(changes, DataRowState.Added));
                Assert.Equal(new List<string> { "Updated" }, Names(changes, DataRowState.Modified));
                Assert.Contains(deleted.ToString(), Names(changes, DataRowState.Deleted));
                // The count covers only the one modified row, not the insert or the deletes.
                Assert.Equal(1, second.GroupProgress.TablesProgress[0].Updates);
            }
        }

        [Fact]
        public void UploadedChangesApplied()
        {
            DateTime old = new DateTime(2000, 1, 1);
            int updated = Insert("Updated", tag, old);
            int deleted = Insert("Deleted", tag, old);
            using (FTDbServerSyncProvider provider = Provider(0)) {
                // Clone copies only the schema; the key, null and auto-increment rules are relaxed
                // so rows can hold a null ServerID and partial values.
                DataTable table = provider.GetSchema(new Collection<string> { "Contacts" }, null).SchemaDataSet.Tables["Contacts"].Clone();
                table.PrimaryKey = null;
                foreach (DataColumn column in table.Columns) {
                    column.AllowDBNull = true;
                    column.AutoIncrement = false;
                }
                // Values fill the first four schema columns in order; a null ServerID marks the
                // row as new.
                table.Rows.Add(null, "Inserted", null, tag);
                table.Rows.Add(updated, "Updated", null, tag);
                table.Rows.Add(deleted, "Deleted", null, tag);
                // AcceptChanges makes the row Unchanged, so the edit below turns it into Modified
                // and Delete turns the next one into Deleted, while the first row stays Added.
                table.Rows[1].AcceptChanges();
                table.Rows[1]["LastName"] = "Changed";
                table.Rows[2].AcceptChanges();
                table.Rows[2].Delete();
                DataSet dataSet = new DataSet();
                dataSet.Tables.Add(table);

                SyncContext applied = null;
                // The handler keeps the event's context, which must be the same instance
                // ApplyChanges returns.
                provider.ChangesApplied += (sender, e) => applied = e.Context;
                SyncContext context = provider.ApplyChanges(Metadata(null), dataSet, Session());

                Assert.Same(context, applied);
                Assert.Equal(3, context.GroupProgress.TablesProgress[0].ChangesApplied);
                // The updated row now carries the session's client id, so the query matches on
                // TagGuid.
                Assert.Equal(new object[] { "Changed" }, Sql("SELECT LastName FROM Contacts WHERE ID = @p0 AND ClientID = @p1", updated, TagGuid));
                // The new server ID is written back into ServerID of the applied DataSet, and the
                // inserted row has equal creation and update anchors.
                Assert.Equal(new object[] { applied.DataSet.Tables[0].GetChanges(DataRowState.Added).Rows[0]["ServerID"] },
                    Sql("SELECT ID FROM Contacts WHERE FirstName = 'Inserted' AND CompanyName = @p0 AND ClientID = @p1 AND AnchorCreated = AnchorUpdated", tag, TagGuid));
                Assert.Empty(Sql("SELECT ID FROM Contacts WHERE ID = @p0", deleted));
                // The delete moves the ID into the tombstone table with the uploading client's id.
                Assert.Equal(new object[] { deleted }, Sql("SELECT ID FROM Contacts_Tombstone WHERE ID = @p0 AND ClientID = @p1", deleted, TagGuid));
            }
        }

        [Fact]
        public void ChangesInBatches()
        {
            for (int i = 1; i <= 5; i++) {
                // Seconds 1 to 5 give distinct, increasing anchors, so the batches come in
                // insertion order.
                Insert("Row" + i, tag, new DateTime(2000, 1, 1, 0, 0, i));
            }
            using (FTDbServerSyncProvider provider = Provider(2)) {
                SyncGroupMetadata metadata = Metadata(null);
                List<string> batches = new List<string>();
                int announced = 0;
                // Each call feeds BatchCount and NewAnchor back into the metadata; the loop stops
                // once as many batches as last announced have been read.
                do {
                    SyncContext context = provider.GetChanges(metadata, Session());
                    metadata.BatchCount = context.BatchCount;
                    announced = Math.Max(announced, context.BatchCount);
                    metadata.TablesMetadata[0].LastReceivedAnchor = context.NewAnchor;
                    batches.Add(string.Join(",", Names(context.DataSet.Tables["Contacts"], DataRowState.Added)));
                } while (batches.Count < metadata.BatchCount);
                // Deletes of other rows (tombstones are not filtered) may follow in further batches.
                Assert.Equal(new List<string> { "Row1,Row2", "Row3,Row4", "Row5" }, batches.GetRange(0, 3));
                // For example, a RowCount of 5 with batch size 2 gives 5 / 2 + 1 = 3 batches in
                // integer division.
                Assert.Equal(provider.RowCount / 2 + 1, announced);
            }
        }
    
        [Fact]
        public void OwnUploadsNotSentBackToTheUser()
        {
            FTSubscriptionItem item = Item(0);
            // With Windows authentication and UserID 7, the uploaded row must record 7 as
            // CreatedBy.
            item.Authentication = FTAuthenticationMode.Windows;
            item.UserID = 7;
            item.SyncInitialized = true;
            using (FTDbServerSyncProvider provider = new FTDbServerSyncProvider(item)) {
                DataSet dataSet = new DataSet();
                // Two columns are enough for an insert; the row stays Added because nothing
                // accepts it.
                DataTable table = dataSet.Tables.Add("Contacts");
                table.Columns.Add("FirstName");
                table.Columns.Add("CompanyName");
                table.Rows.Add("Uploaded", tag);
                provider.ApplyChanges(Metadata(null), dataSet, Session());
                Assert.Equal(new object[] { 7 }, Sql("SELECT CreatedBy FROM Contacts WHERE CompanyName = @p0 AND ClientID = @p1", tag, TagGuid));

                // The uploading client id gets nothing back, while a new client id receives the
                // uploaded row.
                Assert.Empty(Names(provider.GetChanges(Metadata(null), Session()).DataSet.Tables["Contacts"], DataRowState.Added));
                Assert.Equal(new List<string> { "Uploaded" }, Names(provider.GetChanges(Metadata(null), Session(Guid.NewGuid())).DataSet.Tables["Contacts"], DataRowState.Added));
            }
        }

        [Fact]
        public void UploadedDeleteOnCompositeKeyWithoutClientColumn()
        {
            string pairs = "Pairs" + tag;
            // The tag in the table name keeps these tables apart from those of other runs; the key
            // is composite over ID and CompanyName.
            Sql("CREATE TABLE " + pairs + " (ID INT NOT NULL, CompanyName VARCHAR(200) NOT NULL, FirstName VARCHAR(100) NULL, CreatedBy INT NOT NULL DEFAULT 0,"
                + " AnchorCreated DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(), UpdatedBy INT NOT NULL DEFAULT 0, AnchorUpdated DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(), PRIMARY KEY (ID, CompanyName))");
            Sql("CREATE TABLE " + pairs + "_Tombstone (ID INT NOT NULL, CompanyName VARCHAR(200) NOT NULL, DeletedBy INT NOT NULL DEFAULT 0, AnchorDeleted DATETIME NULL, PRIMARY KEY (ID, CompanyName))");
            try {
                Sql("INSERT INTO " + pairs + " (ID, CompanyName, FirstName) VALUES (1, 'A', 'Deleted'), (1, 'B', 'Kept')");
                // Both rows start with tombstone entries whose DeletedBy is 0.
                Sql("INSERT INTO " + pairs + "_Tombstone (ID, CompanyName) VALUES (1, 'A'), (1, 'B')");
                FTSubscriptionItem item = Item(0);
                // Without the filter, both rows of the new table are in scope.
                item.ServerFilters.Clear();
                item.TableName = pairs;
                item.TrackingFields.RemoveAt(6);
                item.Authentication = FTAuthenticationMode.Windows;
                item.UserID = 7;
                using (FTDbServerSyncProvider provider = new FTDbServerSyncProvider(item)) {
                    DataSet dataSet = new DataSet();
                    DataTable table = dataSet.Tables.Add(pairs);
                    table.Columns.Add("ServerID", typeof(int));
                    table.Columns.Add("CompanyName");
                    // AcceptChanges followed by Delete gives a Deleted row whose original values 1
                    // and "A" carry the full composite key.
                    table.Rows.Add(1, "A").AcceptChanges();
                    table.Rows[0].Delete();
                    SyncGroupMetadata metadata = Metadata(null);
                    metadata.TablesMetadata[0].TableName = pairs;
                    provider.ApplyChanges(metadata, dataSet, Session());
                }
                // Only the row (1, 'A') may go, which requires the delete to use both key columns.
                Assert.Equal(new object[] { "Kept" }, Sql("SELECT FirstName FROM " + pairs));
                // Ordered by CompanyName: the tombstone of A gets DeletedBy 7 and the one of B
                // stays 0.
                Assert.Equal(new object[] { 7, 0 }, Sql("SELECT DeletedBy FROM " + pairs + "_Tombstone ORDER BY CompanyName"));
            }
            finally {
                // In finally, so both tables are dropped even when an assertion fails.
                Sql("DROP TABLE " + pairs + ", " + pairs + "_Tombstone");
            }
        }
    }
}
