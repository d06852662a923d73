using System;

namespace JaldaRel.Client.Licensing
{
    // The licence questions the program asks, answered locally (FTClientLicenseProvider) or by the licence web service (FTClientLicenseProviderProxy).
    public interface IFTClientLicenseProvider : IDisposable
    {
        FTLicense.LicenseType GetLicenseType(String webServiceUrl, byte[] macAddress, String compName, String currentVersion, String clientID, String clientIPAddress);

        FTLicense.LicenseType GetProfessionalPrivate { get; }

        void CreateLicenseFile(FTLicense.LicenseType LicenseType);
    }
}
