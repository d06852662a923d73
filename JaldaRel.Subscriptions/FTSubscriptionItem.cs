/*
 * Holds the settings of one synchronization item within a subscription, builds the item's client
 * filter expression and writes parameter changes back to file. Many getters prefer a value set on
 * the item and otherwise fall back to the parent FTSubscription held in Subscription. That
 * reference must therefore be assigned before inherited connection, name, schedule, store or user
 * values appear. It is excluded from both binary and XML serialization, so it needs reassigning
 * after loading. GetClientFilterExpression turns ClientFilters into one text condition, and Save
 * writes chosen values into this item's element in the subscription's XML file.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using JaldaRel.Exceptions;

namespace JaldaRel.Subscriptions
{
    using Microsoft.Synchronization.Data;

    [System.Serializable]
    public class FTSubscriptionItem
    {
        #region Private Variables

        [System.NonSerialized]
        private FTSubscription subscription;

        /// <summary>
        /// Item-level override; while it is null, AdminConnection reads the subscription's admin
        /// connection instead.
        /// </summary>
        private FTConnection adminConnection;

        private FTConnection connection;

        /// <summary>
        /// Nullable so that an unset mode can be told apart from an explicit None and inherited
        /// instead.
        /// </summary>
        private FTAuthenticationMode? webServiceAuthentication;

        private FTAuthenticationMode? authentication;

        private int batchSize;

        private bool syncInitialized;

        [System.NonSerialized]
        private string name;

        private bool enabled;

        [System.NonSerialized]
        private string description;

        private SyncDirection syncDirection;

        [System.NonSerialized]
        private int order;

        [System.NonSerialized]
        private string schedule;

        #region not serialized
        [System.NonSerialized]
        private string pstName;

        [System.NonSerialized]
        private int folderID;

        [System.NonSerialized]
        private string folderName;

        [System.NonSerialized]
        private string folderType;
        #endregion

        private List<string> fields;

        private List<string> equivalenceFields;

        [System.NonSerialized]
        private List<FTSubscriptionFilter> clientFilters;

        private List<FTSubscriptionFilter> serverFilters;

        private string mappingName;

        private FTMapping mapping;

        private string tableName;

        [System.NonSerialized]
        private bool synchronized;
        [System.NonSerialized]
        private bool integratedSecurity;
        private string userName;
        private object userID;
        private string spName_GetPrimaryKey;
        private string spName_DeleteCommand;
 
        private FTSubscriptionAttachment attachment;
        private List<string> trackingFields;


        #endregion

        #region Public Properties

  
        [XmlIgnore]
        public FTSubscription Subscription
        {
            get { return subscription; }
            set
            { subscription = value; }
        }

        public FTConnection AdminConnection
        {
            get
            {
                // The item's own connection wins; otherwise the subscription's is returned, or
                // null when there is no subscription.
                if (adminConnection != null)
                    return adminConnection;
                if (subscription == null)
                    return null;
                if (subscription.AdminConnection == null)
                    return null;
                return subscription.AdminConnection;
            }
            set
            { adminConnection = value; }
        }
        public FTConnection Connection
        {
            // Same precedence as AdminConnection: the local value first, then the subscription's.
            get
            {
                if (connection != null)
                    return connection;
                if (subscription == null)
                    return null;
                if (subscription.Connection == null)
                    return null;
                return subscription.Connection;
            }
            set
            { connection = value; }
        }



        public FTAuthenticationMode WebServiceAuthentication
        {
            get
            {
                // Resolution order: an explicit item value, then the mode of the effective
                // Connection (which may itself come from the subscription), then None.
                if (webServiceAuthentication.HasValue)
                    return webServiceAuthentication.Value;
                if (Connection == null)
                    return FTAuthenticationMode.None;

                return Connection.WebServiceAuthentication;
            }
            set
            {
                webServiceAuthentication = value;
            }

        }
        public FTAuthenticationMode Authentication
        {
            get
            {
                if (authentication.HasValue)
                    return authentication.Value;
                if (subscription == null)
                    return FTAuthenticationMode.None;
                // Unlike WebServiceAuthentication, this falls back to the subscription's own
                // Authentication rather than to the connection.
                return subscription.Authentication;
            }
            set
            {
                authentication = value;
            }

        }

        [XmlIgnore]
        public string WebServiceUrl
        {
            get
            {
                if (Connection == null)
                    return null;

                return Connection.WebServiceUrl;
            }

        }
        public string ConnectionName
        {
            get
            {
                if (Connection == null)
                    return null;

                return Connection.ConnectionName;
            }

        }
        [XmlIgnore]
        public ConnectionStringSettings ConnectionSettings
        {
            get
            {
                if (Connection == null)
                    return null;

                return Connection.ConnectionSettings;
            }

        }
        [XmlIgnore]
        public string Credentials
        {
            get
            {
                if (Connection == null)
                    return null;

                return Connection.Credentials;
            }

        }

        public int BatchSize
        {
            get { return batchSize; }
            set
            { batchSize = value; }
        }
        public bool SyncInitialized
        {
            get { return syncInitialized; }
            set
            { syncInitialized = value; }
        }
        [XmlIgnore]
        public string Name
        {
            get
            {
                // An empty local name counts as unset, and an empty subscription name yields null
                // rather than an empty string. Name is excluded from both serializers.
                if (!string.IsNullOrEmpty(name))
                    return name;
                if (subscription == null || string.IsNullOrEmpty(subscription.Name))
                    return null;
                return subscription.Name;
            }
            set
            { name = value; }
        }

        [XmlIgnore]
        public string DisplayText
        {
            get
            {
                // Reads the pstName field directly, so a store name inherited from the
                // subscription is not shown. An empty name or the {oldefaultstore} marker, in any
                // case, yields just the folder name. Otherwise pstName "Archive" with folder
                // "Contacts" gives \\Archive\Contacts.
                if (string.IsNullOrEmpty(pstName) || pstName.ToLower() == "{oldefaultstore}")
                    return folderName;

                return string.Format(@"\\{0}\{1}", pstName, folderName);
            }

        }


        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        [XmlIgnore]
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public SyncDirection SyncDirection
        {
            get { return syncDirection; }
            set { syncDirection = value; }
        }

        [XmlIgnore]
        public int Order
        {
            get { return order; }
            set { order = value; }
        }

        [XmlIgnore]
        public string Schedule
        {
            get
            {
                // Schedule and PstName use the same rule as Name: a non-empty local value, else a
                // non-empty subscription value, else null.
                if (!string.IsNullOrEmpty(schedule))
                    return schedule;
                if (subscription == null || string.IsNullOrEmpty(subscription.Schedule))
                    return null;

                return subscription.Schedule;
            }
            set { schedule = value; }
        }

        [XmlIgnore]
        public string PstName
        {
            get
            {
                if (!string.IsNullOrEmpty(pstName))
                    return pstName;
                if (subscription == null || string.IsNullOrEmpty(subscription.PstName))
                    return null;

                return subscription.PstName;
            }

            set { pstName = value; }
        }
        [XmlIgnore]
        public int FolderID
        {
            get { return folderID; }
            set { folderID = value; }
        }
        [XmlIgnore]
        public string FolderName
        {
            get { return folderName; }
            set { folderName = value; }
        }
        [XmlIgnore]
        public string FolderType
        {
            get { return folderType; }
            set { folderType = value; }
        }
        public List<string> Fields
        {
            get
            {
                // Built lazily from the property names of the mapping's active items and then
                // cached, so later changes to Mapping show up only after Fields is reset to null.
                // With no mapping and no assigned list, the result is null.
                if (fields == null && mapping != null)
                {

                    fields = new List<string>();
                    foreach (FTMappingItem mapitem in mapping)
                    {
                        if (mapitem.Active)
                            fields.Add(mapitem.PropertyName);
                    }
                }

                return fields;
            }
            set { fields = value; }
        }



        public List<string> EquivalenceFields
        {
            get
            {
                // These list getters create an empty list on first read, so callers can add to
                // them without null checks. Unlike ServerFilters and EquivalenceFields,
                // ClientFilters is persisted by neither serializer.
                if (equivalenceFields == null)
                    equivalenceFields = new List<string>();
                return equivalenceFields;
            }
            set
            { equivalenceFields = value; }
        }
        [XmlIgnore]
        public List<FTSubscriptionFilter> ClientFilters
        {
            get
            {
                if (clientFilters == null)
                    clientFilters = new List<FTSubscriptionFilter>();
                return clientFilters;
            }
            set
            {
                clientFilters = value;
            }
        }
        public List<FTSubscriptionFilter> ServerFilters
        {
            get
            {
                if (serverFilters == null)
                    serverFilters = new List<FTSubscriptionFilter>();
                return serverFilters;
            }
            set
            {
                serverFilters = value;
            }
        }
        public string MappingName
        {
            get { return mappingName; }
            set
            { mappingName = value; }
        }
        public FTMapping Mapping
        {
            get { return mapping; }
            set
            { mapping = value; }
        }
        public string TableName
        {
            get { return tableName; }
            set
            { tableName = value; }
        }
        [XmlIgnore]
        public bool Synchronized
        {
            get { return synchronized; }
            set
            { synchronized = value; }
        }

        [XmlIgnore]
        public bool IntegratedSecurity
        {
            get { return integratedSecurity; }
            set
            { integratedSecurity = value; }
        }

        public string UserName
        {
            get {
                if (!string.IsNullOrEmpty(userName))
                    return userName;
                if (subscription == null || string.IsNullOrEmpty(subscription.UserName))
                    return null;
                return subscription.UserName;
            }
            set {
                // Setting a user name also seeds the subscription's user name when it has none.
                // The first item to set one thereby supplies it to the subscription, and to any
                // item that falls back to the subscription.
                this.userName = value;
                if (subscription != null && string.IsNullOrEmpty(subscription.UserName))
                    subscription.UserName = value;
            }
        }

        public object UserID
        {
            get {
                if (this.userID != null)
                    return this.userID;
                if (subscription == null )
                    return null;
                return subscription.UserID;
            }
            set {
                // Same seeding rule as UserName, but keyed on a null subscription value instead of
                // an empty string.
                this.userID = value;
                if (subscription != null && subscription.UserID == null)
                    subscription.UserID = value;
            }
        }

        public string SpName_GetPrimaryKey
        {
            get { return spName_GetPrimaryKey; }
            set
            { spName_GetPrimaryKey = value; }
        }
        public string SpName_DeleteCommand
        {
            get { return spName_DeleteCommand; }
            set
            { spName_DeleteCommand = value; }
        }

        public FTSubscriptionAttachment Attachment
        {
            get { return attachment; }
            set
            { attachment = value; }
        }
        public List<string> TrackingFields
        {
            get { return trackingFields; }
            set
            { trackingFields = value; }
        }

        public string CreatedBy
        {
            get
            {
                // TrackingFields is positional: indexes 0 to 6 hold CreatedBy, AnchorCreated,
                // UpdatedBy, AnchorUpdated, DeletedBy, AnchorDeleted and ClientID. Each getter
                // checks the count first, so a four-entry list gives values for the first four and
                // null for the last three.
                if (this.trackingFields == null || this.trackingFields.Count < 1)
                    return null;
                return trackingFields[0];
            }

        }

        public string AnchorCreated
        {
            get
            {
                if (this.trackingFields == null || this.trackingFields.Count < 2)
                    return null;
                return trackingFields[1];
            }
        }

        public string UpdatedBy
        {
            get
            {
                if (this.trackingFields == null || this.trackingFields.Count < 3)
                    return null;
                return trackingFields[2];
            }

        }

        public string AnchorUpdated
        {
            get
            {
                if (this.trackingFields == null || this.trackingFields.Count < 4)
                    return null;
                return trackingFields[3];
            }

        }

        public string DeletedBy
        {
            get
            {
                if (this.trackingFields == null || this.trackingFields.Count < 5)
                    return null;
                return trackingFields[4];
            }

        }

        public string AnchorDeleted
        {
            get
            {
                if (this.trackingFields == null || this.trackingFields.Count < 6)
                    return null;
                return trackingFields[5];
            }

        }
        public string ClientID
        {
            get
            {
                if (this.trackingFields == null || this.trackingFields.Count < 7)
                    return null;
                return trackingFields[6];
            }

        }

        #endregion

        #region Constructors

        public FTSubscriptionItem()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Joins one condition per client filter with AND, in list order, and formats each value by
        /// the filter's Type; dateTimeFormat is passed to DateTime.ToString. For example, a string
        /// filter on Name equal to O'Neil and an Int32 filter on Age greater than 30 give Name =
        /// 'O''Neil' AND Age &gt; 30. An empty filter list gives an empty string.
        /// </summary>
        public string GetClientFilterExpression(string dateTimeFormat)
        {
            StringBuilder filter = new StringBuilder();

            foreach (FTSubscriptionFilter f in this.ClientFilters)
            {
                // Enum-typed filters are written as their integer value. A filter whose Type is
                // System.Enum itself does not match here, because the base type of System.Enum is
                // ValueType, so it takes the general path below.
                if (f.Type != null && f.Type.BaseType == typeof(System.Enum))
                {
                    try
                    {
                        // Some filters drop out silently: a value not defined in the enum is
                        // skipped by this check, while a null value or an enum whose underlying
                        // type is not int throws into the empty catch.
                        if (System.Enum.IsDefined(f.Type, f.Value))
                        {
                            object enumValue = System.Enum.Parse(f.Type, f.Value.ToString());
                            int val = (int)enumValue;

                            // The separator is added only when a condition is about to follow, so
                            // skipped enum filters leave no dangling AND.
                            if (filter.Length > 0)
                                filter.Append(" AND ");

                            filter.Append(f.ColumnName).Append(f.Operation).Append(val);
                        }
                    }
                    catch 
                    {
                        
                    }
                    continue;
                }

                if (filter.Length > 0)
                    filter.Append(" AND ");
                filter.Append(f.ColumnName).Append(f.Operation);

                if (f.Type == typeof(System.DateTime))
                {
                    // Value must be a boxed DateTime here; anything else makes the cast throw out
                    // of the method, and no expression is returned.
                    System.DateTime dt = (System.DateTime)f.Value;
                    string filterDate = dt.ToString(dateTimeFormat);
                    filter.Append("'").Append(filterDate).Append("'");
                }
                else if (f.Type == typeof(System.Guid) || f.Type == typeof(string))
                {
                    // Guid and string values are quoted, and each apostrophe is doubled so it
                    // cannot end the literal early: O'Neil becomes 'O''Neil'.
                    filter.Append("'").Append(f.Value.ToString().Replace("'", "''")).Append("'");
                }
                else
                    filter.Append(f.Value);
            }

            return filter.ToString();
        }

        /// <summary>
        /// Writes each parameter's value into the node that its key selects under this item's
        /// element in the subscription file. Subscription must be set, because its FileName and
        /// Name are read first. A missing file name or file ends the call quietly, while an empty
        /// local name throws FTException even when a name could be inherited.
        /// </summary>
        public void Save(Dictionary<string, string> parameters)
        {
            string fileName = subscription.FileName;
            if (string.IsNullOrEmpty(fileName))
                return;
            if (!File.Exists(fileName))
                return;
            if (string.IsNullOrEmpty(name))
                throw new FTException("Could not save Subscription Item. Name is empty. Subscription: " + subscription.Name);

            XmlDocument xDoc = new XmlDocument();

            xDoc.Load(fileName);
            XmlElement root = xDoc.DocumentElement;

            // The names as XPath literals: concat() joins the parts between apostrophes with quoted apostrophes.
            XmlNode subNode = root.SelectSingleNode(string.Format("descendant::subscription[name = concat('{0}', '')]", subscription.Name.Replace("'", "', \"'\", '")));
            // The trailing '' keeps concat at two or more arguments when the name has no
            // apostrophe; for Bob's the expression becomes concat('Bob', "'", 's', ''). Name
            // equals the local name here, since the check above ensured that it is set.
            XmlNode itemNode = subNode == null ? null : subNode.SelectSingleNode(string.Format("descendant::item[name = concat('{0}', '')]", Name.Replace("'", "', \"'\", '")));
            // Without a matching subscription or item element, nothing is written.
            if (itemNode == null)
                return;

            bool changed = false;

            foreach (KeyValuePair<string, string> par in parameters)
            {
		// Each key is an XPath relative to the item element, and only its first match is updated;
		// keys that match nothing are ignored.
		XmlNode parameterNode = itemNode.SelectSingleNode(par.Key);
                if (parameterNode != null)
                {
                    parameterNode.InnerText = par.Value;
                    changed = true;
                }
            }

            if (changed)
            {
                // The document is first written to a .tmp file, and the original is deleted and
                // replaced only after that write succeeds, so a failure while writing leaves the
                // original untouched. Nothing is written when no parameter matched.
                xDoc.Save(fileName + ".tmp");
                File.Delete(fileName);
                File.Move(fileName + ".tmp", fileName);
            }


            xDoc = null;
        }

        

        #endregion
    }
}
