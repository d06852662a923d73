/*
 * Wraps one connection description, which is either direct (a named connection, or
 * connection-string settings with credentials) or a web-service one (an authentication mode and a
 * URL). Each constructor fills just one of the two wrapped objects. The read-only properties
 * forward to whichever object is present and return null or FTAuthenticationMode.None when it is
 * absent. Both wrapped objects are excluded from binary and XML serialization. ConnectionName is
 * the only public read/write property that XmlSerializer writes, so an XML-loaded instance comes
 * back as a direct connection that carries only its name.
 */
using System.Configuration;
using System.Xml.Serialization;

namespace JaldaRel.Subscriptions
{
    [System.Serializable]
    public class FTConnection
    {
        #region Private Variables

        [System.NonSerialized]
        private FTDirectConnection directConnection;
        [System.NonSerialized]
        private FTWebServiceConnection webServiceConnection;

        #endregion

        #region Public Properties

        [XmlIgnore]
        public FTDirectConnection DirectConnection
        {
            get { return directConnection; }
            set { directConnection = value; }
        }

        [XmlIgnore]
        public FTWebServiceConnection WebServiceConnection
        {
            get { return webServiceConnection; }
            set { webServiceConnection = value; }
        }



        public string ConnectionName
        {
            get
            {
                if (directConnection == null)
                    return null;

                return directConnection.ConnectionName;
            }
            // Assigning a name always builds a new direct connection. This replaces any earlier
            // one along with its settings and credentials, and leaves the web-service connection
            // as it is.
            set
            { directConnection = new FTDirectConnection(value); }
        }
        public string ConnectionString
        {
            get
            {
                // Null when there is no direct connection, or when the connection was created from
                // a name alone and no settings have been attached since.
                if (directConnection == null)
                    return null;
                if (directConnection.ConnectionSettings == null)
                    return null;

                return directConnection.ConnectionSettings.ConnectionString;
            }

        }
        public ConnectionStringSettings ConnectionSettings
        {
            get
            {
                if (directConnection == null)
                    return null;

                return directConnection.ConnectionSettings;
            }

        }
        public string Credentials
        {
            get
            {
                if (directConnection == null)
                    return null;

                return directConnection.Credentials;
            }

        }
        public FTAuthenticationMode WebServiceAuthentication
        {
            get
            {
                // With no web-service connection this reports None rather than null, because the
                // mode is an enum value.
                if (webServiceConnection == null)
                    return FTAuthenticationMode.None;

                return webServiceConnection.WebServiceAuthentication;
            }

        }
        public string WebServiceUrl
        {
            get
            {
                if (webServiceConnection == null)
                    return null;

                return webServiceConnection.WebServiceUrl;
            }
        }


        #endregion

        #region Constructors

        public FTConnection()
        { }

        public FTConnection(string connectionName)
        {
            this.directConnection = new FTDirectConnection(connectionName);
        }

        public FTConnection(ConnectionStringSettings connectionSettings, string credentials)
        {
            this.directConnection = new FTDirectConnection(connectionSettings, credentials);
        }

        public FTConnection(FTDirectConnection directConnection)
        {
            this.directConnection = directConnection;
        }

        public FTConnection(FTAuthenticationMode authentication, string webServiceUrl)
        {
            this.webServiceConnection = new FTWebServiceConnection(authentication, webServiceUrl);
        }

        public FTConnection(FTWebServiceConnection webServiceConnection)
        {
            this.webServiceConnection = webServiceConnection;
        }

        #endregion
    }
}
