/*
 * Adapts a remote license service to the IFTClientLicenseProvider interface, using a service proxy
 * and a local subscription handed in at construction. Each remote call first converts the local
 * subscription into the service's own subscription type. The license type and database names come
 * from the remote service. License files are written locally through a license manager.
 */
using System;
using JaldaRel.Client.Licensing;
using JaldaRel.Subscriptions;
using JaldaRel.Configuration;

namespace DraraNia
{
    public class FTClientLicenseProviderProxy : IFTClientLicenseProvider, IDisposable
    {
        DraraNia.FTClientLicenseProviderService.FTClientLicenseProviderService serviceProxy;
        FTSubscription subscription;
        
        public FTClientLicenseProviderProxy(DraraNia.FTClientLicenseProviderService.FTClientLicenseProviderService serviceProxy, FTSubscription subscription)
        {
            this.subscription = subscription;
            this.serviceProxy = serviceProxy;
        }

        public FTLicense.LicenseType GetLicenseType(string webServiceURL, byte[] mac, string compName, string currentVersion, string clientID, string clientIPAddress)
        {
            // Stays -1 when the service call throws, and is then cast to LicenseType like any
            // service result.
            int retLTi = -1;
            try
            {
				    // The MAC address and machine name sent here are read from the local host, not
				    // taken from the mac and compName arguments.
				    retLTi = serviceProxy.GetLicenseType3(GetSubscription(subscription), FTNetInterfaces.MacAddress(), 
				    System.Environment.MachineName, currentVersion, clientID);
            }
            catch (Exception e)
            {
                JaldaRel.Log.FTLog.Error(e.Message, "FTClientLicenseProviderProxy", "GetLicenseType()");
            }
            return (FTLicense.LicenseType)retLTi;
        }   
        
	    public FTLicense.LicenseType GetProfessionalPrivate
	    {
		    get
		    { 
			    return FTLicense.LicenseType.Undefined;
		    }
	    }
	    
		public string[] DbNames()
		{
			// Unlike GetLicenseType, exceptions from the service are not caught here and reach the
			// caller.
			return serviceProxy.DbNames(GetSubscription(subscription));
		}

		/// <summary>
		/// Always reports true, and the setter discards any assigned value.
		/// </summary>
		public bool IsWebService
		{
			get
			{
				return true;
			}
			set
			{
			}
		}

        /// <summary>
        /// Copies only the subscription name and the connection names into a new service-side
        /// object. A connection is copied only when it exists and has a non-empty ConnectionName;
        /// otherwise that property keeps its default. A null subscription throws when Name is read.
        /// </summary>
        private DraraNia.FTClientLicenseProviderService.FTSubscription GetSubscription(FTSubscription subscription)
        {
            DraraNia.FTClientLicenseProviderService.FTSubscription okSubscription = new DraraNia.FTClientLicenseProviderService.FTSubscription();
            okSubscription.Name = subscription.Name;
            if (subscription.AdminConnection != null && !String.IsNullOrEmpty(subscription.AdminConnection.ConnectionName))
            {
                okSubscription.AdminConnection = new DraraNia.FTClientLicenseProviderService.FTConnection();
                okSubscription.AdminConnection.ConnectionName = subscription.AdminConnection.ConnectionName;
            }
            if (subscription.Connection != null && !String.IsNullOrEmpty(subscription.Connection.ConnectionName))
            {
                okSubscription.Connection = new DraraNia.FTClientLicenseProviderService.FTConnection();
                okSubscription.Connection.ConnectionName = subscription.Connection.ConnectionName;
            }
            return okSubscription;
        }

        /// <summary>
        /// Only ProfessionalCorporate licenses get a ServerName: the subscription's Description, or
        /// its Name when Description is empty. Every type is then set on the license, and the file
        /// is written under subscription.Name, which is read without a null check.
        /// </summary>
        public void CreateLicenseFile(FTLicense.LicenseType LicenseType)
        {
            FTLicense license = new FTLicense();

            if (LicenseType == FTLicense.LicenseType.ProfessionalCorporate)
            {
                if (subscription != null)
                {
                    if (license != null)
                    {
                        if (!String.IsNullOrEmpty(subscription.Description))
                        {
                            license.ServerName = subscription.Description;
                        }
                        else
                        {
                            license.ServerName = subscription.Name;
                        }
                    }
                    else
                    {
                        JaldaRel.Log.FTLog.Error("license is null", "FTClientLicenseProviderProxy", "CreateLicenseFile()");
                    }
                }
            }

            if (license != null)
            {
                license.Type = LicenseType;
            }
            else
            {
                JaldaRel.Log.FTLog.Error("license is null", "FTClientLicenseProviderProxy", "CreateLicenseFile()");
            }

            FTLicenseManager licManager = new FTLicenseManager(true, null);
            if (licManager != null)
            {
                licManager.CreateLicFile(license, subscription.Name);
            }
            else
            {
                JaldaRel.Log.FTLog.Error("license manager is null", "FTClientLicenseProviderProxy", "CreateLicenseFile()");
            }
        }

        /// <summary>
        /// Releases nothing; the injected service proxy is left for its owner to dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
