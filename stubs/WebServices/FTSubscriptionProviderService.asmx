<%@ WebService Language="C#" Class="DraraNia.WebServices.Subscriptions.FTSubscriptionProviderService" %>
// Stand-in for the subscription web service (client class DraraNia.FTSubscriptionProviderService): serves the
// subscriptions, mappings and their schemas kept in the server database (table ftDraraNiaSubscriptions, connection
// "Default" of web.config) through the project's FTDbSubscriptionProvider.
using System.Web.Services;
using JaldaRel.SubscriptionProviders;

namespace DraraNia.WebServices.Subscriptions
{
	[WebService(Namespace = "urn:DraraNia")]
	public class FTSubscriptionProviderService : WebService
	{
		[WebMethod]
		public byte[] ReadSubscription(string name)
		{
			using (FTDbSubscriptionProvider provider = new FTDbSubscriptionProvider())
				return provider.ReadSubscription(name);
		}

		[WebMethod]
		public byte[] ReadSubscriptionXmlSchema(string name)
		{
			using (FTDbSubscriptionProvider provider = new FTDbSubscriptionProvider())
				return provider.ReadSubscriptionXmlSchema(name);
		}

		[WebMethod]
		public byte[] ReadMapping(string name)
		{
			using (FTDbSubscriptionProvider provider = new FTDbSubscriptionProvider())
				return provider.ReadMapping(name);
		}

		[WebMethod]
		public byte[] ReadMappingXmlSchema(string name)
		{
			using (FTDbSubscriptionProvider provider = new FTDbSubscriptionProvider())
				return provider.ReadMappingXmlSchema(name);
		}
	}
}
