/*
 * Holds the details of a direct database connection in one of two forms: a connection name, or a
 * ConnectionStringSettings object together with a credentials string. Each constructor fills one
 * form only, so the other form reads as null. Settings may be attached afterwards through
 * ConnectionSettings, while the name and credentials are fixed once the object is constructed.
 */
namespace JaldaRel.Subscriptions
{

    #region Using Directives

    using System.Configuration;
    using System.Xml.Serialization;

    #endregion

    public class FTDirectConnection
    {
        #region Private Variables

        private string connectionName;
        [System.NonSerialized]
        private string credentials;
        [System.NonSerialized]
        private ConnectionStringSettings connectionSettings;

        #endregion

        #region Public Properties

        public string ConnectionName
        {
            get { return connectionName; }
        }

        [XmlIgnore]
        public string Credentials
        {
            get { return credentials; }
        }

        [XmlIgnore]
        public ConnectionStringSettings ConnectionSettings
        {
            get
            { return connectionSettings; }
            set
            { connectionSettings = value; }
        }

        #endregion

        #region Constructors

        public FTDirectConnection(string connectionName)
        {
            this.connectionName = connectionName;
        }

        /// <summary>
        /// The connection name stays null on this path.
        /// </summary>
        public FTDirectConnection(ConnectionStringSettings connectionSettings, string credentials)
        {
            this.connectionSettings = connectionSettings;
            this.credentials = credentials;
        }

        #endregion
    }
}
