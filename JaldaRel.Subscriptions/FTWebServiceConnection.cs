/*
 * Holds a web-service connection as an authentication mode and a URL, both fixed by the only
 * constructor and exposed read-only. FTConnection forwards them and returns null or None when it
 * holds no such connection.
 */
namespace JaldaRel.Subscriptions
{
    #region Using Directives

    using System.Xml.Serialization;

    #endregion


    public class FTWebServiceConnection
    {
        #region Private Variables

        private FTAuthenticationMode webServiceAuthentication;
        private string webServiceUrl;

        #endregion

        #region Public Properties

        public FTAuthenticationMode WebServiceAuthentication
        {
            get { return webServiceAuthentication; }
        }

        public string WebServiceUrl
        {
            get { return webServiceUrl; }
        }

        #endregion

        #region Constructors

        public FTWebServiceConnection(FTAuthenticationMode authentication, string webServiceUrl)
        {
            this.webServiceAuthentication = authentication;
            this.webServiceUrl = webServiceUrl;
        }

        #endregion
    }
}
