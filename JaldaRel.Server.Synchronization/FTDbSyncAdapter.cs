/*
 * Extends the Sync Framework server SyncAdapter with extra per-table metadata: an identity column
 * name, primary key columns keyed by name, a subscription item, and a map from tracking field
 * names to their types. All of this is held in plain settable properties.
 */
namespace JaldaRel.Server.Synchronization
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using JaldaRel.Configuration;
    using JaldaRel.Data;
    using JaldaRel.Exceptions;
    using Microsoft.Synchronization.Data;
    using Microsoft.Synchronization.Data.Server;
    using MySql.Data.MySqlClient;
    using JaldaRel.Log;
    using JaldaRel.Subscriptions;

    public class FTDbSyncAdapter : SyncAdapter
    {
        private string identityColumnName;
        private Dictionary<string, DataColumn> primaryKeyList;
        private FTSubscriptionItem subscriptionItem;
        private Dictionary<string, Type> trackingFields;

        public string IdentityColumnName
        {
            get { return this.identityColumnName; }
            set { this.identityColumnName = value; }
        }

        /// <summary>
        /// This is not initialized here, so it stays null until a caller assigns it, unlike
        /// TrackingFields.
        /// </summary>
        public Dictionary<string, DataColumn> PrimaryKeyList
        {
            get { return this.primaryKeyList; }
            set { this.primaryKeyList = value; }
        }

        public FTSubscriptionItem SubscriptionItem
        {
            get { return this.subscriptionItem; }
            set { this.subscriptionItem = value; }
        }

        public Dictionary<string, Type> TrackingFields
        {
            get
            {
                // An empty map is created on the first read so callers can add entries without a
                // null check. A null passed to the setter is replaced the same way on the next
                // read.
                if (this.trackingFields == null)
                {
                    this.trackingFields = new Dictionary<string, Type>();
                }
                return this.trackingFields;
            }
            set { this.trackingFields = value; }
        }

        public FTDbSyncAdapter()
            : base() { }

        /// <summary>
        /// Passes the table name to the base SyncAdapter.
        /// </summary>
        public FTDbSyncAdapter(string tableName)
            : base(tableName) { }
    }
}
