<%@ WebService Language="C#" Class="DraraNia.WebServices.Licensing.FTClientLicenseProviderService" %>
// Stand-in for the licence (admin) web service (client class DraraNia.FTClientLicenseProviderService). It always
// refuses: GetLicenseType3 answers NoLicense without reading any licence, so the client takes its no-licence path.
// DbNames answers the server and database of the subscription's connection (web.config) through FTClientLicenseProvider.
using System.Web.Services;
using JaldaRel.Client.Licensing;

namespace DraraNia.WebServices.Licensing
{
	[WebService(Namespace = "urn:DraraNia")]
	public class FTClientLicenseProviderService : WebService
	{
		[WebMethod]
		public int GetLicenseType3(FTSubscription subscription, byte[] mac, string compName, string currentVersion, string clientID)
		{
			return (int)FTLicense.LicenseType.NoLicense;
		}

		[WebMethod]
		public string[] DbNames(FTSubscription subscription)
		{
			JaldaRel.Subscriptions.FTSubscription sub = new JaldaRel.Subscriptions.FTSubscription();
			sub.Name = subscription.Name;
			if (subscription.AdminConnection != null)
				sub.AdminConnection = new JaldaRel.Subscriptions.FTConnection(subscription.AdminConnection.ConnectionName);
			if (subscription.Connection != null)
				sub.Connection = new JaldaRel.Subscriptions.FTConnection(subscription.Connection.ConnectionName);
			using (FTClientLicenseProvider provider = new FTClientLicenseProvider(sub, true))
				return provider.GetDBNames();
		}
	}

	// The subscription as the client sends it: its name and the names of its connections.
	public class FTSubscription
	{
		public string Name;
		public FTConnection AdminConnection;
		public FTConnection Connection;
	}

	public class FTConnection
	{
		public string ConnectionName;
	}
}
