/*
 * Holds the settings of one subscription as read from a subscription XML document, and writes
 * chosen values back into that file. Connection details live in two FTConnection objects. The flat
 * properties such as WebServiceUrl or ConnectionSettings read through those objects and return
 * null, or FTAuthenticationMode.None, when the connection is absent. Binary serialization keeps
 * only the remote flag, the loaded flag, both connections, the name and the authentication mode.
 * The other fields are NonSerialized and their properties XmlIgnore, so they must be filled again
 * from the source document. Save does nothing until FileName points at an existing file.
 */
namespace JaldaRel.Subscriptions
{
    #region Using Directives

    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    #endregion

    [System.Serializable]
    public class FTSubscription
    {
        #region Private Variables

        /// <summary>
        /// True for entries read from a remoteSubscriptions list, which carry only a name, an
        /// update schedule and a connection.
        /// </summary>
        private bool isRemote = false;

        /// <summary>
        /// Set to true for local subscriptions read with their full settings, and to false for
        /// remote entries whose details are not yet read.
        /// </summary>
        private bool loaded = false;

        /// <summary>
        /// Null when the source gave neither a direct nor a web-service part, which is why each
        /// pass-through property below checks it first.
        /// </summary>
        private FTConnection adminConnection;

        /// <summary>
        /// May be null for the same reason; WebServiceAuthentication, WebServiceUrl,
        /// ConnectionName, ConnectionSettings and Credentials all guard against that.
        /// </summary>
        private FTConnection connection;

        private string name;

        /// <summary>
        /// Path of the XML file that Save edits in place.
        /// </summary>
        [System.NonSerialized]
        private string fileName;

        [System.NonSerialized]
        private bool changed = false;

        private FTAuthenticationMode authentication;
        [System.NonSerialized]
        private bool enabled;
        [System.NonSerialized]
        private string description;
        [System.NonSerialized]
        private int order;
        [System.NonSerialized]
        private string schedule;
        [System.NonSerialized]
        private string updateSchedule;
        [System.NonSerialized]
        private string LaText;
        [System.NonSerialized]
        private string LaFile;
        [System.NonSerialized]
        private string pstName;
        [System.NonSerialized]
        private string url;
        [System.NonSerialized]
        private string userName;
        [System.NonSerialized]
        private object userID;
        /// <summary>
        /// Stays null until SubItems is first read, including after deserialization, since the
        /// field is NonSerialized.
        /// </summary>
        [System.NonSerialized]
        private List<FTSubscriptionItem> subItems;

        #endregion

        #region Public Properties

        public bool IsRemote
        {
            get { return isRemote; }
            set { isRemote = value; }
        }

        public bool Loaded
        {
            get { return loaded; }
            set { loaded = value; }
        }

        public FTConnection AdminConnection
        {
            get { return adminConnection; }
            set
            { adminConnection = value; }
        }
        public FTConnection Connection
        {
            get { return connection; }
            set
            { connection = value; }
        }
        public ConnectionStringSettings AdminConnectionSettings
        {
            get
            {
                if (AdminConnection == null)
                    return null;

                return AdminConnection.ConnectionSettings;
            }

        }
        public string AdminConnectionName
        {
            get
            {
                if (AdminConnection == null)
                    return null;

                return AdminConnection.ConnectionName;
            }

        }
        public string AdminWebServiceUrl
        {
            get
            {
                if (AdminConnection == null)
                    return null;

                return AdminConnection.WebServiceUrl;
            }

        }
        /// <summary>
        /// Returns None instead of null when there is no connection, because an enum value cannot
        /// be null.
        /// </summary>
        [XmlIgnore]
        public FTAuthenticationMode WebServiceAuthentication
        {
            get
            {
                if (Connection == null)
                    return FTAuthenticationMode.None;

                return Connection.WebServiceAuthentication;
            }

        }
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
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        [XmlIgnore]
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        [XmlIgnore]
        public bool Changed
        {
            get { return changed; }
            set { changed = value; }
        }

        public FTAuthenticationMode Authentication
        {
            get { return authentication; }
            set { authentication = value; }
        }

        [XmlIgnore]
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

        [XmlIgnore]
        public int Order
        {
            get { return order; }
            set { order = value; }
        }

        [XmlIgnore]
        public string Schedule
        {
            get { return schedule; }
            set { schedule = value; }
        }

        [XmlIgnore]
        public string UpdateSchedule
        {
            get { return updateSchedule; }
            set { updateSchedule = value; }
        }

        [XmlIgnore]
        public string laText
        {
            get { return LaText; }
            set { LaText = value; }
        }

        [XmlIgnore]
        public string laFile
        {
            get { return LaFile; }
            set { LaFile = value; }
        }

        [XmlIgnore]
        public string PstName
        {
            get { return pstName; }
            set { pstName = value; }
        }

        [XmlIgnore]
        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        [XmlIgnore]
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        [XmlIgnore]
        public object UserID
        {
            get { return userID; }
            set { userID = value; }
        }

        [XmlIgnore]
        public List<FTSubscriptionItem> SubItems
        {
            // Creates the list on first access, so callers, including the parser that adds items,
            // never get null.
            get
            {
                if (subItems == null)
                    subItems = new List<FTSubscriptionItem>();
                return subItems;
            }
        }

     
        #endregion

        #region Constructors

        public FTSubscription()
        {
          
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Updates values inside this subscription's element of the file named by FileName. Each
        /// parameter key is an XPath evaluated relative to the subscription element whose name
        /// child equals Name, and only the first node it selects has its text replaced; keys that
        /// select nothing are skipped. It returns without writing when FileName is empty, the file
        /// is missing, no element matches, or no key matched. A null Name or a null parameters
        /// dictionary throws NullReferenceException.
        /// </summary>
        public void Save(Dictionary<string, string> parameters)
        {
            if (string.IsNullOrEmpty(fileName))
                return;
            if (!File.Exists(fileName))
                return;

            XmlDocument xDoc = new XmlDocument();

            xDoc.Load(fileName);
            XmlElement root = xDoc.DocumentElement;

            // The name as an XPath literal: concat() joins the parts between apostrophes with quoted apostrophes.
            XmlNode subNode = root.SelectSingleNode(string.Format("descendant::subscription[name = concat('{0}', '')]", Name.Replace("'", "', \"'\", '")));
            // Example: for Name a'b the expression is name = concat('a', "'", 'b', ''). A name
            // without apostrophes gives concat('name', ''), which equals the plain name.
            if (subNode == null)
                return;

            // A local flag, separate from the Changed field, so the file is rewritten only when at
            // least one key matched.
            bool changed = false;

            foreach (KeyValuePair<string, string> par in parameters)
            {
		XmlNode parameterNode = subNode.SelectSingleNode(par.Key);
                if (parameterNode != null)
                {
                    parameterNode.InnerText = par.Value;
                    changed = true;
                }
            }

            if (changed)
            {
                // The document goes to a side file first, so the original is deleted only after
                // the complete new content is on disk; File.Move then gives it the original name.
                xDoc.Save(fileName + ".tmp");
                File.Delete(fileName);
                File.Move(fileName + ".tmp", fileName);
            }


            xDoc = null;
        }
        #endregion
    }
}
