/*
 * Adapts a generated service client to IFTSubscriptionProvider by forwarding each subscription or
 * mapping read, by name, to the matching client call and returning its raw bytes. The client and
 * subscription come from the constructor and are held for the object's lifetime.
 */
using JaldaRel.Subscriptions;

using JaldaRel.Interfaces.Subscriptions;

using DraraNia.FTSubscriptionProviderService;

namespace DraraNia
{
    public class FTSubscriptionProviderServiceProxy: IFTSubscriptionProvider
    {
        FTSubscription subscription;
        FTSubscriptionProviderService.FTSubscriptionProviderService serviceProxy;

        /// <summary>
        /// Neither argument is checked for null; a null client only fails with an exception on the
        /// first read call.
        /// </summary>
        public FTSubscriptionProviderServiceProxy(FTSubscriptionProviderService.FTSubscriptionProviderService serviceProxy, FTSubscription subscription)
        {
            this.serviceProxy = serviceProxy;
            this.subscription = subscription;
        }

        #region IFTSubscription Members

        /// <summary>
        /// Does nothing, so the client passed in is not disposed here.
        /// </summary>
        public void Dispose()
        {
        }

        public byte[] ReadSubscription(string name)
        {
            try
            {
                return serviceProxy.ReadSubscription(name);
            }
            catch
            {
                // The bare throw rethrows the service's exception unchanged, keeping its original
                // stack trace.
                throw;
            }
        }

        public byte[] ReadSubscriptionXmlSchema(string name)
        {
            try
            {
                return serviceProxy.ReadSubscriptionXmlSchema(name);
            }
            catch
            {
                throw;
            }
        }

        // IFTMapping Members

        public byte[] ReadMapping(string name)
        {
            try
            {
                return serviceProxy.ReadMapping(name);
            }
            catch
            {
                throw;
            }
        }

        public byte[] ReadMappingXmlSchema(string name)
        {
            try
            {
                return serviceProxy.ReadMappingXmlSchema(name);
            }
            catch
            {
                throw;
            }
        }

        #endregion
    }

}
