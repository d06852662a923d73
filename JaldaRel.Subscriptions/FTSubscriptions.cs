/*
 * Reads subscription definitions from XML and keeps them in a dictionary keyed by subscription
 * name, ignoring case. Each input is loaded into a DataSet with an inferred schema. Nested
 * elements become related tables joined by relations named parent_child, such as
 * subscription_item. An optional element becomes a column only if some element in the input has
 * it, so every field read checks both the column and DBNull. GetSubscriptions_V1 chooses between
 * the newer layout and GetSubscriptions_V0. Both build items, attachments, filters and connections
 * through shared helpers, and an item that fails to parse is logged and left out.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using JaldaRel.Exceptions;
using JaldaRel.Log;
using Microsoft.Synchronization.Data;

namespace JaldaRel.Subscriptions
{
    public class FTSubscriptions : Dictionary<string, FTSubscription>
    {
        /// <summary>
        /// StringComparer.OrdinalIgnoreCase makes Sales and SALES the same key.
        /// </summary>
        public FTSubscriptions() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Loads a subscriptions file from disk, adds every parsed subscription and returns them.
        /// It does not test for an empty result, which does no harm because adding an empty array
        /// adds nothing.
        /// </summary>
        public FTSubscription[] Add(string fileName)
        {
            using (DataSet ds = new DataSet())
            {
                ds.ReadXml(fileName, XmlReadMode.InferSchema);
                ds.AcceptChanges();

                FTSubscription[] subscriptions = GetSubscriptions_V1(ds);
                Add(subscriptions);

                return subscriptions;
            }
        }

        public FTSubscription[] Add(byte[] subscriptions)
        {
            // The MemoryStream is disposed once parsing and adding have finished.
            using (MemoryStream stm = new MemoryStream(subscriptions))
            {
                return Add(stm);
            }
        }

        /// <summary>
        /// Adds the parsed subscriptions only when at least one was found; the returned array holds
        /// the same objects that went into the dictionary.
        /// </summary>
        public FTSubscription[] Add(Stream stream)
        {
            FTSubscription[] subscriptions = GetSubscriptions(stream);

            if (subscriptions != null && subscriptions.Length > 0)
            {
                Add(subscriptions);
            }

            return subscriptions;
        }

        /// <summary>
        /// Uses Dictionary.Add, so a name already present, compared ignoring case, throws
        /// ArgumentException and leaves the earlier entries of the array added. For the array [a,
        /// A], a is stored and A throws. A null name throws ArgumentNullException.
        /// </summary>
        public void Add(FTSubscription[] subscriptions)
        {
            foreach (FTSubscription sub in subscriptions)
            {
                Add(sub.Name, sub);
            }
        }

        /// <summary>
        /// Reads the older flat layout. Each subscription row holds its own connection columns
        /// (connectionName, connectionString, connection, webService) and admin columns
        /// (adminConnectionName, adminConnection, adminWebService) rather than child elements.
        /// Every result is local and loaded, and Authentication keeps the enum's default value.
        /// </summary>
        private FTSubscription[] GetSubscriptions_V0(DataSet ds)
        {
            List<FTSubscription> subscriptions = new List<FTSubscription>();

            if (ds == null || ds.Tables.Count == 0)
            {
                return subscriptions.ToArray();
            }

            // Expects a subscription table; its column collection is read once and reused for
            // every row.
            DataTable dtSubscription = ds.Tables["subscription"];
            DataColumnCollection columnsCollection = dtSubscription.Columns;
            DataRowCollection rowsCollection = dtSubscription.Rows;

            foreach (DataRow row in rowsCollection)
            {
                FTSubscription subscription = new FTSubscription();
                subscription.Name = Convert.ToString(row["name"]);
                subscription.IsRemote = false;
                subscription.Loaded = true;

                // Inferred columns hold text, so Convert.ToBoolean accepts true or false in any
                // casing. A value such as 1 throws FormatException, and because this level has no
                // catch, the whole parse stops.
                if (columnsCollection.Contains("enabled") && !row.IsNull("enabled"))
                {
                    subscription.Enabled = Convert.ToBoolean(row["enabled"]);
                }

                if (columnsCollection.Contains("description") && !row.IsNull("description"))
                {
                    subscription.Description = Convert.ToString(row["description"]);
                }

                if (columnsCollection.Contains("order") && !row.IsNull("order"))
                {
                    subscription.Order = Convert.ToInt32(row["order"]);
                }

                if (columnsCollection.Contains("schedule") && !row.IsNull("schedule"))
                {
                    subscription.Schedule = Convert.ToString(row["schedule"]);
                }

                if (columnsCollection.Contains("pst") && !row.IsNull("pst"))
                {
                    subscription.PstName = Convert.ToString(row["pst"]);
                }

                if (columnsCollection.Contains("laFile") && !row.IsNull("laFile"))
                {
                    subscription.laFile = Convert.ToString(row["laFile"]);
                }

                if (columnsCollection.Contains("laText") && !row.IsNull("laText"))
                {
                    subscription.laText = Convert.ToString(row["laText"]);
                }

                if (columnsCollection.Contains("url") && !row.IsNull("url"))
                {
                    subscription.Url = Convert.ToString(row["url"]);
                }

                // Items are read before the connections. A failing item is logged and skipped
                // inside AddSubItems_V0 without stopping the subscription.
                AddSubItems_V0(subscription, row);

                // The connection is reset to null when the row gives neither a direct nor a
                // web-service part, so callers see null rather than an empty FTConnection.
                subscription.Connection = new FTConnection();
                subscription.Connection.DirectConnection = this.GetDirectConnection("Connection", row);
                subscription.Connection.WebServiceConnection = this.GetWebServiceConnection(row);
                if (subscription.Connection.DirectConnection == null && subscription.Connection.WebServiceConnection == null)
                {
                    subscription.Connection = null;
                }

                subscription.AdminConnection = new FTConnection();
                // adminConnectionName takes precedence over adminConnection. The latter becomes a
                // ConnectionStringSettings named AdminConnection with a null provider name and no
                // credentials.
                if (columnsCollection.Contains("adminConnectionName") && !row.IsNull("adminConnectionName"))
                {
                    subscription.AdminConnection.DirectConnection = new FTDirectConnection(Convert.ToString(row["adminConnectionName"]));
                }
                else if (columnsCollection.Contains("adminConnection") && !row.IsNull("adminConnection"))
                {
                    ConnectionStringSettings cnn = new ConnectionStringSettings("AdminConnection", Convert.ToString(row["adminConnection"]), null);
                    subscription.AdminConnection.DirectConnection = new FTDirectConnection(cnn, null);
                }

                if (columnsCollection.Contains("adminWebService") && !row.IsNull("adminWebService"))
                {
                    // An admin web service from this layout always uses FTAuthenticationMode.None.
                    subscription.AdminConnection.WebServiceConnection = new FTWebServiceConnection(FTAuthenticationMode.None, Convert.ToString(row["adminWebService"]));
                }

                if (subscription.AdminConnection.DirectConnection == null && subscription.AdminConnection.WebServiceConnection == null)
                {
                    subscription.AdminConnection = null;
                }

                subscriptions.Add(subscription);
            }

            return subscriptions.ToArray();
        }

        /// <summary>
        /// Builds items from the child rows of the subscription_item relation and returns at once
        /// when the input has no item elements. Each item's connection comes from columns on the
        /// item row itself, as on the subscription row.
        /// </summary>
        private void AddSubItems_V0(FTSubscription subscription, DataRow subscriptionRow)
        {
            if (subscriptionRow == null || !subscriptionRow.Table.DataSet.Tables.Contains("item"))
            {
                return;
            }

            DataColumnCollection columnsCollection = subscriptionRow.Table.DataSet.Tables["item"].Columns;

            DataRow[] rows = subscriptionRow.GetChildRows("subscription_item");
            foreach (DataRow row in rows)
            {
                // Any exception for one item, such as a bad enabled or order value, is logged with
                // the subscription name and drops only that item. The item is added to SubItems
                // only after all its parts have succeeded.
                try
                {
                    FTSubscriptionItem item = new FTSubscriptionItem();
                    item.Subscription = subscription;

                    if (columnsCollection.Contains("name") && !row.IsNull("name"))
                    {
                        item.Name = Convert.ToString(row["name"]);
                    }

                    if (columnsCollection.Contains("enabled") && !row.IsNull("enabled"))
                    {
                        item.Enabled = Convert.ToBoolean(row["enabled"]);
                    }

                    if (columnsCollection.Contains("description") && !row.IsNull("description"))
                    {
                        item.Description = Convert.ToString(row["description"]);
                    }

                    if (columnsCollection.Contains("order") && !row.IsNull("order"))
                    {
                        item.Order = Convert.ToInt32(row["order"]);
                    }

                    if (columnsCollection.Contains("schedule") && !row.IsNull("schedule"))
                    {
                        item.Schedule = Convert.ToString(row["schedule"]);
                    }

                    if (columnsCollection.Contains("pst") && !row.IsNull("pst"))
                    {
                        item.PstName = Convert.ToString(row["pst"]);
                    }

                    if (columnsCollection.Contains("folder") && !row.IsNull("folder"))
                    {
                        item.FolderName = Convert.ToString(row["folder"]);
                    }

                    // Folder type defaults to IPF.Post when the element is absent.
                    string folderType = "IPF.Post";
                    if (columnsCollection.Contains("folderType") && !row.IsNull("folderType"))
                    {
                        folderType = Convert.ToString(row["folderType"]);
                    }
                    item.FolderType = folderType;

                    if (columnsCollection.Contains("table") && !row.IsNull("table"))
                    {
                        item.TableName = Convert.ToString(row["table"]);
                    }

                    if (columnsCollection.Contains("mapping") && !row.IsNull("mapping"))
                    {
                        item.MappingName = Convert.ToString(row["mapping"]);
                    }

                    // Direction is matched against the SyncDirection names, ignoring case. The
                    // text downloadonly parses to DownloadOnly, while an unknown word keeps the
                    // DownloadOnly default and writes no log entry.
                    SyncDirection syncDirection = SyncDirection.DownloadOnly;
                    if (columnsCollection.Contains("direction") && !row.IsNull("direction"))
                    {
                        string value = Convert.ToString(row["direction"]);
                        if (Array.Exists(Enum.GetNames(typeof(SyncDirection)), n => n.Equals(value, StringComparison.OrdinalIgnoreCase)))
                        {
                            syncDirection = (SyncDirection)Enum.Parse(typeof(SyncDirection), value, true);
                        }
                    }
                    item.SyncDirection = syncDirection;

                    string fields = "*";
                    if (columnsCollection.Contains("fields") && !row.IsNull("fields"))
                    {
                        fields = Convert.ToString(row["fields"]);
                    }
                    // A fields value of * or an empty value gives null. Any other value is split
                    // on commas and semicolons without trimming, so "a, b;c" gives "a", " b" and
                    // "c", and "a,,b" keeps an empty entry.
                    if (String.IsNullOrEmpty(fields) || fields == "*")
                    {
                        item.Fields = null;
                    }
                    else
                    {
                        item.Fields = new List<string>(fields.Split(new char[] { ',', ';' }));
                    }

                    string equivalenceFields = null;
                    if (columnsCollection.Contains("equivalenceFields") && !row.IsNull("equivalenceFields"))
                    {
                        equivalenceFields = Convert.ToString(row["equivalenceFields"]);
                    }
                    // Unlike Fields, equivalence and tracking fields become an empty list rather
                    // than null when absent, and they use the same splitting rule.
                    if (String.IsNullOrEmpty(equivalenceFields))
                    {
                        item.EquivalenceFields = new List<string>();
                    }
                    else
                    {
                        item.EquivalenceFields = new List<string>(equivalenceFields.Split(new char[] { ',', ';' }));
                    }

                    string trackingFields = null;
                    if (columnsCollection.Contains("trackingFields") && !row.IsNull("trackingFields"))
                    {
                        trackingFields = Convert.ToString(row["trackingFields"]);
                    }
                    if (String.IsNullOrEmpty(trackingFields))
                    {
                        item.TrackingFields = new List<string>();
                    }
                    else
                    {
                        item.TrackingFields = new List<string>(trackingFields.Split(new char[] { ',', ';' }));
                    }

                    if (columnsCollection.Contains("getPrimaryKey") && !row.IsNull("getPrimaryKey"))
                    {
                        item.SpName_GetPrimaryKey = Convert.ToString(row["getPrimaryKey"]);
                    }

                    if (columnsCollection.Contains("deleteCommand") && !row.IsNull("deleteCommand"))
                    {
                        item.SpName_DeleteCommand = Convert.ToString(row["deleteCommand"]);
                    }

                    item.Connection = new FTConnection();
                    item.Connection.DirectConnection = this.GetDirectConnection("Connection", row);
                    item.Connection.WebServiceConnection = this.GetWebServiceConnection(row);
                    if (item.Connection.DirectConnection == null && item.Connection.WebServiceConnection == null)
                    {
                        item.Connection = null;
                    }

                    // The attachment and both filter lists come from further child relations of
                    // the item row. The relation names item_clientFilter and item_serverFilter
                    // decide which list is filled.
                    this.AddAttachment(item, row);
                    this.AddFilters("item_clientFilter", item.ClientFilters, row);
                    this.AddFilters("item_serverFilter", item.ServerFilters, row);
                    subscription.SubItems.Add(item);
                }
                catch (Exception ex)
                {
                    FTLog.Error("Subscription " + subscription.Name + ": an item cannot be read and is left out: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads the item_attachment children. Nothing is attached when there are none, or when the
        /// first row has no mapping. With several rows, each writes into the same attachment
        /// object, so the values of the last row remain. A missing direction converts from DBNull
        /// to an empty string, matches no name and keeps DownloadOnly.
        /// </summary>
        private void AddAttachment(FTSubscriptionItem item, DataRow row)
        {
            string dataRelationName = "item_attachment";

            DataRow[] rows = row.GetChildRows(dataRelationName);
            if (rows == null || rows.Length == 0)
            { return; }

            if (rows[0].IsNull("mapping"))
            { return; }

            FTSubscriptionAttachment attachment = new FTSubscriptionAttachment();

            foreach (DataRow attachmentRow in rows)
            {
                try
                {
                    attachment.TableName = Convert.ToString(attachmentRow["table"]);
                    attachment.MappingName = Convert.ToString(attachmentRow["mapping"]);
                    SyncDirection syncDirection = SyncDirection.DownloadOnly;
                    string value = Convert.ToString(attachmentRow["direction"]);
                    if (Array.Exists(Enum.GetNames(typeof(SyncDirection)), n => n.Equals(value, StringComparison.OrdinalIgnoreCase)))
                    {
                        syncDirection = (SyncDirection)Enum.Parse(typeof(SyncDirection), value, true);
                    }
                    attachment.SyncDirection = syncDirection;
                }
                catch
                {
                    throw;
                }
            }

            item.Attachment = attachment;
        }

        /// <summary>
        /// Appends one filter per child row of the named relation to the given list. A row whose
        /// column text is empty or DBNull is skipped. The value is kept as the raw cell object. An
        /// operation that names no FTFilterOperator is logged and falls back to Equals, and type
        /// defaults to System.String.
        /// </summary>
        private void AddFilters(string filterName, List<FTSubscriptionFilter> filters, DataRow row)
        {
            DataRow[] rows = row.GetChildRows(filterName);

            foreach (DataRow filterRow in rows)
            {
                try
                {
                    string column = Convert.ToString(filterRow["column"]);
                    if (String.IsNullOrEmpty(column))
                    {
                        continue;
                    }

                    object filterValue = filterRow["value"];
                    string operation = null;
                    FTFilterOperator filterOperator = FTFilterOperator.Equals;
                    if (filterRow.Table.Columns.Contains("operation") && !filterRow.IsNull("operation"))
                    {
                        operation = Convert.ToString(filterRow["operation"]);
                        if (Array.Exists(Enum.GetNames(typeof(FTFilterOperator)), n => n.Equals(operation, StringComparison.OrdinalIgnoreCase)))
                        {
                            filterOperator = (FTFilterOperator)Enum.Parse(typeof(FTFilterOperator), operation, true);
                        }
                        else
                        {
                            FTLog.Error("Cannot parse FilterOperator: \"" + operation + "\".");
                        }
                    }

                    string type = "System.String";
                    if (filterRow.Table.Columns.Contains("type") && !filterRow.IsNull("type"))
                    {
                        type = Convert.ToString(filterRow["type"]);
                    }

                    FTSubscriptionFilter filter = new FTSubscriptionFilter(column, type, filterOperator, filterValue);
                    filters.Add(filter);
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Parses only; nothing is added to this dictionary.
        /// </summary>
        public FTSubscription[] GetSubscriptions(byte[] subscriptions)
        {
            using (MemoryStream stm = new MemoryStream(subscriptions))
            {
                return GetSubscriptions(stm);
            }
        }

        public FTSubscription[] GetSubscriptions(Stream subscriptions)
        {
            // The DataSet is disposed after the array is built; the subscription objects hold
            // copied values, not rows.
            using (DataSet ds = new DataSet())
            {
                ds.ReadXml(subscriptions, XmlReadMode.InferSchema);
                ds.AcceptChanges();

                return GetSubscriptions_V1(ds);
            }
        }

        /// <summary>
        /// Chooses the layout and reads the newer one. Local subscriptions sit under
        /// localSubscriptions rows, are reached through localSubscriptions_subscription and come
        /// first in the result with full settings. Remote ones follow from remoteSubscriptions
        /// rows, with only name, update schedule and connection, and are marked not loaded. A null
        /// or empty data set gives an empty array.
        /// </summary>
        private FTSubscription[] GetSubscriptions_V1(DataSet ds)
        {
            List<FTSubscription> subscriptions = new List<FTSubscription>();

            if (ds == null || ds.Tables.Count == 0)
            {
                return subscriptions.ToArray();
            }

            //
            // Because of compatibility use this:
            //
            if (!ds.Tables.Contains("localSubscriptions") && !ds.Tables.Contains("remoteSubscriptions"))
            {
                return GetSubscriptions_V0(ds);
            }

            //
            // Otherwise this:
            //

            if (ds.Tables.Contains("localSubscriptions"))
            {
                DataTable dtLocalSubscriptions = ds.Tables["localSubscriptions"];
                foreach (DataRow lsRow in dtLocalSubscriptions.Rows)
                {
                    DataRow[] subRows = lsRow.GetChildRows("localSubscriptions_subscription");
                    if (subRows != null && subRows.Length > 0)
                    {
                        foreach (DataRow row in subRows)
                        {
                            FTSubscription subscription = new FTSubscription();
                            subscription.IsRemote = false;
                            subscription.Loaded = true;

                            // Every child row belongs to the shared subscription table, so its
                            // column set decides which optional fields exist.
                            DataTable dtSubscription = ds.Tables["subscription"];
                            DataColumnCollection columnsCollection = dtSubscription.Columns;

                            subscription.Name = Convert.ToString(row["name"]);

                            if (columnsCollection.Contains("enabled") && !row.IsNull("enabled"))
                            {
                                subscription.Enabled = Convert.ToBoolean(row["enabled"]);
                            }

                            if (columnsCollection.Contains("description") && !row.IsNull("description"))
                            {
                                subscription.Description = Convert.ToString(row["description"]);
                            }

                            if (columnsCollection.Contains("order") && !row.IsNull("order"))
                            {
                                subscription.Order = Convert.ToInt32(row["order"]);
                            }

                            if (columnsCollection.Contains("schedule") && !row.IsNull("schedule"))
                            {
                                subscription.Schedule = Convert.ToString(row["schedule"]);
                            }

                            if (columnsCollection.Contains("pst") && !row.IsNull("pst"))
                            {
                                subscription.PstName = Convert.ToString(row["pst"]);
                            }

                            if (columnsCollection.Contains("laFile") && !row.IsNull("laFile"))
                            {
                                subscription.laFile = Convert.ToString(row["laFile"]);
                            }

                            if (columnsCollection.Contains("laText") && !row.IsNull("laText"))
                            {
                                subscription.laText = Convert.ToString(row["laText"]);
                            }

                            if (columnsCollection.Contains("url") && !row.IsNull("url"))
                            {
                                subscription.Url = Convert.ToString(row["url"]);
                            }

                            // Items are read before authentication and connections. An exception
                            // in the subscription-level steps here is not caught, so it ends the
                            // whole parse.
                            this.AddSubItems_V1(subscription, row);

                            // Absent means None. A given value is parsed with case-sensitive
                            // Enum.Parse, which throws ArgumentException for a name that is not an
                            // FTAuthenticationMode member.
                            FTAuthenticationMode authentication = FTAuthenticationMode.None;
                            if (columnsCollection.Contains("authentication") && !row.IsNull("authentication"))
                            {
                                string authenticationString = Convert.ToString(row["authentication"]);
                                authentication = (FTAuthenticationMode)Enum.Parse(typeof(FTAuthenticationMode), authenticationString);
                            }
                            subscription.Authentication = authentication;

                            // Both connections come from child elements through the
                            // subscription_adminConnection and subscription_connection relations,
                            // and either stays null when its element is missing.
                            subscription.AdminConnection = GetConnection("AdminConnection", row, "subscription_adminConnection");
                            subscription.Connection = GetConnection("Connection", row, "subscription_connection");

                            subscriptions.Add(subscription);
                        }
                    }
                }
            }

            if (ds.Tables.Contains("remoteSubscriptions"))
            {
                DataTable dtRemoteSubscriptions = ds.Tables["remoteSubscriptions"];
                foreach (DataRow rsRow in dtRemoteSubscriptions.Rows)
                {
                    FTSubscription subscription = new FTSubscription();
                    subscription.IsRemote = true;
                    subscription.Loaded = false;

                    // Remote entries use the columns of the remoteSubscriptions table itself;
                    // updateSchedule is the only optional field read.
                    DataColumnCollection columnsCollection = dtRemoteSubscriptions.Columns;

                    subscription.Name = Convert.ToString(rsRow["name"]);

                    if (columnsCollection.Contains("updateSchedule") && !rsRow.IsNull("updateSchedule"))
                    {
                        subscription.UpdateSchedule = Convert.ToString(rsRow["updateSchedule"]);
                    }

                    subscription.Connection = GetConnection("Connection", rsRow, "remoteSubscriptions_connection");
                    subscriptions.Add(subscription);
                }

                return subscriptions.ToArray();
            }

            return subscriptions.ToArray();
        }

        /// <summary>
        /// Works like AddSubItems_V0, except that the connections come from item_adminConnection
        /// and item_connection child elements and an authentication value is read. A bad
        /// authentication name throws inside the item's try block, so that item is logged and left
        /// out.
        /// </summary>
        private void AddSubItems_V1(FTSubscription subscription, DataRow subscriptionRow)
        {
            if (subscriptionRow == null || !subscriptionRow.Table.DataSet.Tables.Contains("item"))
            {
                return;
            }

            DataColumnCollection columnsCollection = subscriptionRow.Table.DataSet.Tables["item"].Columns;

            DataRow[] rows = subscriptionRow.GetChildRows("subscription_item");
            foreach (DataRow row in rows)
            {
                try
                {
                    FTSubscriptionItem item = new FTSubscriptionItem();
                    item.Subscription = subscription;

                    item.AdminConnection = GetConnection("AdminConnection", row, "item_adminConnection");

                    item.Connection = GetConnection("Connection", row, "item_connection");

                    if (columnsCollection.Contains("authentication") && !row.IsNull("authentication"))
                    {
                        string authenticationString = Convert.ToString(row["authentication"]);
                        item.Authentication = (FTAuthenticationMode)Enum.Parse(typeof(FTAuthenticationMode), authenticationString);
                    }

                    if (columnsCollection.Contains("name") && !row.IsNull("name"))
                    {
                        item.Name = Convert.ToString(row["name"]);
                    }

                    if (columnsCollection.Contains("enabled") && !row.IsNull("enabled"))
                    {
                        item.Enabled = Convert.ToBoolean(row["enabled"]);
                    }

                    if (columnsCollection.Contains("description") && !row.IsNull("description"))
                    {
                        item.Description = Convert.ToString(row["description"]);
                    }

                    if (columnsCollection.Contains("order") && !row.IsNull("order"))
                    {
                        item.Order = Convert.ToInt32(row["order"]);
                    }

                    if (columnsCollection.Contains("schedule") && !row.IsNull("schedule"))
                    {
                        item.Schedule = Convert.ToString(row["schedule"]);
                    }

                    if (columnsCollection.Contains("pst") && !row.IsNull("pst"))
                    {
                        item.PstName = Convert.ToString(row["pst"]);
                    }

                    if (columnsCollection.Contains("folder") && !row.IsNull("folder"))
                    {
                        item.FolderName = Convert.ToString(row["folder"]);
                    }

                    string folderType = "IPF.Post";
                    if (columnsCollection.Contains("folderType") && !row.IsNull("folderType"))
                    {
                        folderType = Convert.ToString(row["folderType"]);
                    }
                    item.FolderType = folderType;

                    if (columnsCollection.Contains("table") && !row.IsNull("table"))
                    {
                        item.TableName = Convert.ToString(row["table"]);
                    }

                    if (columnsCollection.Contains("mapping") && !row.IsNull("mapping"))
                    {
                        item.MappingName = Convert.ToString(row["mapping"]);
                    }

                    SyncDirection syncDirection = SyncDirection.DownloadOnly;
                    if (columnsCollection.Contains("direction") && !row.IsNull("direction"))
                    {
                        string value = Convert.ToString(row["direction"]);
                        if (Array.Exists(Enum.GetNames(typeof(SyncDirection)), n => n.Equals(value, StringComparison.OrdinalIgnoreCase)))
                        {
                            syncDirection = (SyncDirection)Enum.Parse(typeof(SyncDirection), value, true);
                        }
                    }
                    item.SyncDirection = syncDirection;

                    string fields = "*";
                    if (columnsCollection.Contains("fields") && !row.IsNull("fields"))
                    {
                        fields = Convert.ToString(row["fields"]);
                    }
                    if (String.IsNullOrEmpty(fields) || fields == "*")
                    {
                        item.Fields = null;
                    }
                    else
                    {
                        item.Fields = new List<string>(fields.Split(new char[] { ',', ';' }));
                    }

                    string equivalenceFields = null;
                    if (columnsCollection.Contains("equivalenceFields") && !row.IsNull("equivalenceFields"))
                    {
                        equivalenceFields = Convert.ToString(row["equivalenceFields"]);
                    }
                    if (String.IsNullOrEmpty(equivalenceFields))
                    {
                        item.EquivalenceFields = new List<string>();
                    }
                    else
                    {
                        item.EquivalenceFields = new List<string>(equivalenceFields.Split(new char[] { ',', ';' }));
                    }

                    string trackingFields = null;
                    if (columnsCollection.Contains("trackingFields") && !row.IsNull("trackingFields"))
                    {
                        trackingFields = Convert.ToString(row["trackingFields"]);
                    }
                    if (String.IsNullOrEmpty(trackingFields))
                    {
                        item.TrackingFields = new List<string>();
                    }
                    else
                    {
                        item.TrackingFields = new List<string>(trackingFields.Split(new char[] { ',', ';' }));
                    }

                    if (columnsCollection.Contains("getPrimaryKey") && !row.IsNull("getPrimaryKey"))
                    {
                        item.SpName_GetPrimaryKey = Convert.ToString(row["getPrimaryKey"]);
                    }

                    if (columnsCollection.Contains("deleteCommand") && !row.IsNull("deleteCommand"))
                    {
                        item.SpName_DeleteCommand = Convert.ToString(row["deleteCommand"]);
                    }

                    this.AddAttachment(item, row);
                    this.AddFilters("item_clientFilter", item.ClientFilters, row);
                    this.AddFilters("item_serverFilter", item.ServerFilters, row);
                    subscription.SubItems.Add(item);
                }
                catch (Exception ex)
                {
                    FTLog.Error("Subscription " + subscription.Name + ": an item cannot be read and is left out: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds a connection from the first child row of the given relation and ignores later
        /// rows. Returns null when the row, the relation name or the child rows are missing. Unlike
        /// the V0 paths, it returns the object even when neither part was found, so an FTConnection
        /// with both parts null can reach callers.
        /// </summary>
        private FTConnection GetConnection(string name, DataRow row, string relationName)
        {
            if (row == null || String.IsNullOrEmpty(relationName))
            {
                return null;
            }

            DataRow[] rows = row.GetChildRows(relationName);
            if (rows == null || rows.Length == 0)
            {
                return null;
            }

            FTConnection cnn = new FTConnection();
            cnn.DirectConnection = this.GetDirectConnection(name, rows[0]);
            cnn.WebServiceConnection = this.GetWebServiceConnection(rows[0]);

            return cnn;
        }

        /// <summary>
        /// Tries three forms in order and returns the first one present: connectionName builds a
        /// connection by name, connectionString uses an optional providerName, and connection uses
        /// an optional provider. Both string forms default the provider to System.Data.SqlClient,
        /// take optional credentials and name the settings after the name argument. For a row with
        /// both connectionName and connectionString, only the named form is used. Returns null when
        /// no form is present.
        /// </summary>
        private FTDirectConnection GetDirectConnection(string name, DataRow row)
        {
            if (row == null)
            {
                return null;
            }

            DataColumnCollection columnsCollection = row.Table.Columns;

            if (columnsCollection.Contains("connectionName") && !row.IsNull("connectionName"))
            {
                string cnName = Convert.ToString(row["connectionName"]);
                return new FTDirectConnection(cnName);
            }

            if (columnsCollection.Contains("connectionString") && !row.IsNull("connectionString"))
            {
                string cnString = Convert.ToString(row["connectionString"]);
                string providerName = "System.Data.SqlClient";
                if (columnsCollection.Contains("providerName") && !row.IsNull("providerName"))
                {
                    providerName = Convert.ToString(row["providerName"]);
                }
                string credentials = null;
                if (columnsCollection.Contains("credentials") && !row.IsNull("credentials"))
                {
                    credentials = Convert.ToString(row["credentials"]);
                }

                ConnectionStringSettings cn = new ConnectionStringSettings(name, cnString, providerName);
                return new FTDirectConnection(cn, credentials);
            }

            if (columnsCollection.Contains("connection") && !row.IsNull("connection"))
            {
                string cnString = Convert.ToString(row["connection"]);
                string providerName = "System.Data.SqlClient";
                if (columnsCollection.Contains("provider") && !row.IsNull("provider"))
                {
                    providerName = Convert.ToString(row["provider"]);
                }
                string credentials = null;
                if (columnsCollection.Contains("credentials") && !row.IsNull("credentials"))
                {
                    credentials = Convert.ToString(row["credentials"]);
                }

                ConnectionStringSettings cn = new ConnectionStringSettings(name, cnString, providerName);
                return new FTDirectConnection(cn, credentials);
            }

            return null;
        }

        /// <summary>
        /// Returns null unless a webService value is present. The authentication mode defaults to
        /// None; a given value is parsed case-sensitively, and an unknown name throws
        /// ArgumentException to the caller.
        /// </summary>
        private FTWebServiceConnection GetWebServiceConnection(DataRow row)
        {
            if (row == null)
            {
                return null;
            }

            DataColumnCollection columnsCollection = row.Table.Columns;

            if (!columnsCollection.Contains("webService") || row.IsNull("webService"))
            {
                return null;
            }

            string webService = Convert.ToString(row["webService"]);
            FTAuthenticationMode authenticationMode = FTAuthenticationMode.None;
            if (columnsCollection.Contains("webServiceAuthentication") && !row.IsNull("webServiceAuthentication"))
            {
                string authString = Convert.ToString(row["webServiceAuthentication"]);
                authenticationMode = (FTAuthenticationMode)Enum.Parse(typeof(FTAuthenticationMode), authString);
            }

            return new FTWebServiceConnection(authenticationMode, webService);
        }
    }
}
