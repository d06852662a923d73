using System;

namespace JaldaRel.Interfaces.Subscriptions
{
  /// <summary>
  /// Source of subscription and mapping files: the file system, the server database or the subscription web service.
  /// </summary>
  public interface IFTSubscriptionProvider : IDisposable
  {
    byte[] ReadSubscription(string name);
    byte[] ReadSubscriptionXmlSchema(string name);
    byte[] ReadMapping(string name);
    byte[] ReadMappingXmlSchema(string name);
  }
}
