/*
 * Works out which license tier a client is entitled to. The constructor resolves an admin
 * connection and a main-database connection string from the subscription and configuration, and
 * stores them in fields. GetLicenseType then reads those fields to check, in order, a private
 * license on this machine, the corporate license record loaded through FTLicenseProvider, and
 * finally issues a license through FTLicenseManager. If the constructor got a null subscription,
 * the connection fields stay null, and GetLicenseType can then only return ProfessionalPrivate
 * (desktop mode) or Undefined.
 */
using System;
using System.Data.Common;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Configuration;
using JaldaRel.Data;
using JaldaRel.Subscriptions;
using JaldaRel.Log;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using JaldaRel.Configuration;

namespace JaldaRel.Client.Licensing
{
    public class FTClientLicenseProvider : IFTClientLicenseProvider, IDisposable
    {
        private FTSubscription subscription;
        private string mainDBConnectionString;
        private string currentVersion;
        private ConnectionStringSettings connectionSettings;
        /// <summary>
        /// Chooses between two modes. Web-service mode reads settings from web.config, uses the MAC
        /// and machine name the caller supplies, and logs errors. Desktop mode reads the local MAC
        /// and machine name and throws on failure.
        /// </summary>
        private Boolean isWebService;
        public Boolean IsWebService
        {
            get { return isWebService; }
            set { isWebService = value; }
        }

        /// <summary>
        /// Exceptions are logged and not thrown, so a failed setup only shows up later, when
        /// GetLicenseType returns Undefined because connectionSettings is null.
        /// </summary>
        public FTClientLicenseProvider(FTSubscription subscription, Boolean isWebService)
        {
            this.isWebService = isWebService;
            try
            {
                if (isWebService) { this.configureTraceListener(); }
                if (subscription == null) { return; }
                this.InitConnectionString(subscription, isWebService);
            }
            catch (Exception ex)
            {
                FTLog.Error(ex.Message, "FTClientLicenseProvider", "FTClientLicenseProvider()");
            }
        }

        /// <summary>
        /// Does nothing when the AppLogFolder app setting is missing or empty. Otherwise it creates
        /// the folder if needed and sends all Trace output to a single log file inside it.
        /// </summary>
        private void configureTraceListener()
        {
            string applogFolder = System.Web.Configuration.WebConfigurationManager.AppSettings.Get("AppLogFolder");
            if (string.IsNullOrEmpty(applogFolder)) { return; }

            if (!Directory.Exists(applogFolder))
            { Directory.CreateDirectory(applogFolder); }

            // Clearing first removes every existing listener, including the default debugger
            // listener, so trace output goes only to the file added below.
            Trace.Listeners.Clear();
            DefaultTraceListener dtl = new DefaultTraceListener();
            dtl.LogFileName = Path.Combine(applogFolder, "DraraNia.log");
            Trace.Listeners.Add(dtl);
        }

        /// <summary>
        /// Sets connectionSettings by precedence. In web-service mode it uses the named admin
        /// connection. In desktop mode it uses the subscription's own admin settings, then the
        /// named admin connection, then the subscription's ConnectionName. In both modes the
        /// default connection is the last resort. The branch is chosen by the isWebService field.
        /// </summary>
        private void InitConnectionString(FTSubscription subscription, Boolean webService)
        {
            try
            {
                this.subscription = subscription;
                if (isWebService)
                {
                    if (subscription != null && !string.IsNullOrEmpty(subscription.AdminConnectionName))
                    {
                        ConnectionStringSettings _connSettings = FTSettingsEx.ConnectionSettings(subscription.AdminConnectionName);
                        if (_connSettings != null) connectionSettings = _connSettings;
                    }
                }
                else
                {
					if (subscription != null) 
					{
						if (subscription.AdminConnectionSettings != null)
						{
							connectionSettings = subscription.AdminConnectionSettings;
						}
						else
						{
							ConnectionStringSettings _connSettings = FTSettingsEx.ConnectionSettings(this.subscription.AdminConnectionName);;
							if (_connSettings != null)
							{
								connectionSettings = _connSettings;
							}

							// Reached only when no admin connection was found by name, so
							// ConnectionName is a fallback and never overrides an admin setting.
							if (connectionSettings == null && !string.IsNullOrEmpty(subscription.ConnectionName))
							{
								connectionSettings = FTSettingsEx.ConnectionSettings(subscription.ConnectionName);
							}
						}
					}
				}

                // Runs in both modes, so a configured default connection is used whenever every
                // earlier lookup returned nothing.
                if (connectionSettings == null)
                {
                    ConnectionStringSettings _connSettings = FTSettingsEx.ConnectionSettings(FTSettingsEx.DefaultConnectionName);
                    if (_connSettings != null) connectionSettings = _connSettings;
                }

                // The main database string is needed only when the subscription has no web service
                // URL. It comes from the subscription's ConnectionSettings, or else from the
                // default connection.
                if (string.IsNullOrEmpty(subscription.WebServiceUrl))
                {
                    if (subscription.ConnectionSettings != null)
                    {
                        mainDBConnectionString = subscription.ConnectionSettings.ConnectionString;
                    }
                    else
                    {
                        ConnectionStringSettings _connSettings = FTSettingsEx.ConnectionSettings(FTSettingsEx.DefaultConnectionName);
                        if (_connSettings != null) mainDBConnectionString = _connSettings.ConnectionString;
                    }
                }
                else
                {
                    // An empty string, rather than null, marks that the main database is reached
                    // through the web service.
                    mainDBConnectionString = string.Empty;
                }
            }
            catch (Exception ex)
            {
                FTLog.Error(ex.Message, "FTClientLicenseProvider", "initConnectionString()");
            }
        }

        public String[] DbNames()
        {
            return null;
        }

        /// <summary>
        /// In desktop mode the caller's macAddress, compName and clientIPAddress are replaced with
        /// this machine's values. Results Expired, ProfessionalPrivate, ProfessionalCorporate and
        /// StandardCorporate are returned as they are. Any other result leads to IssueLicenseDb, as
        /// long as a license record was found.
        /// </summary>
        public FTLicense.LicenseType GetLicenseType(String webServiceUrl, byte[] macAddress, String compName, String currentVersion, String clientID, String clientIPAddress)
        {
            FTLicense.LicenseType licType = FTLicense.LicenseType.Undefined;
            try
            {
                if (!isWebService)
                {
                    // Reset so that FTNetInterfaces.MacAddress can fill in the address through its
                    // ref parameter.
                    clientIPAddress = "";
                    macAddress = FTNetInterfaces.MacAddress(ref clientIPAddress);
                    // A missing MAC throws here. The catch below turns it into the general license
                    // error in desktop mode.
                    if (macAddress == null || macAddress.Length == 0)
                    {
                        throw new Exception(Properties.Resources.msgNoMac);
                    }
                    compName = System.Environment.MachineName;
                }

                this.currentVersion = currentVersion;

                FTLicense.LicenseType newLicType = FTLicense.LicenseType.Undefined;
                FTLicenseManager licMgr = new FTLicenseManager(isWebService, connectionSettings);
                if (!isWebService)
                {
                    newLicType = licMgr.IsProfessionalPrivate(currentVersion);
                }
                
                // In web-service mode newLicType is still Undefined at this point, so this early
                // return happens only in desktop mode.
                if (newLicType == FTLicense.LicenseType.ProfessionalPrivate)
                {
                    return newLicType; 
                }
                else if (connectionSettings == null)
                {
                    return FTLicense.LicenseType.Undefined;
                }
 
                FTLicenseProvider licProvider = new FTLicenseProvider();
                FTLicense lic = null;
                lic = licProvider.GetLicDb(connectionSettings, mainDBConnectionString, webServiceUrl);

                // When no license record is found, the method returns Undefined and never tries to
                // issue a license.
                if (lic != null)
                {
                    if (lic.Type == FTLicense.LicenseType.ProfessionalCorporate)
                    {
                        newLicType = licMgr.IsProfessionalCorporate(connectionSettings, lic, macAddress, compName, currentVersion, clientID, clientIPAddress);
                    }
                    // Example: the record's Type is StandardCorporate, so the corporate check is
                    // skipped, newLicType stays Undefined, and control goes on to the standard
                    // check.
                    if (newLicType == FTLicense.LicenseType.ProfessionalCorporate)
                    {
                        return newLicType;
                    }
                    else
                    {
                        if (lic.Type == FTLicense.LicenseType.StandardCorporate)
                        {
                            newLicType = licMgr.IsStandardCorporate(connectionSettings, this.mainDBConnectionString, lic, macAddress, compName, subscription.Description, subscription.Name, currentVersion, clientID, clientIPAddress);
                        }
                    }
                }
                else
                {
                    return FTLicense.LicenseType.Undefined;
                }

                // Example: the record says ProfessionalCorporate but IsProfessionalCorporate
                // returns Undefined. The StandardCorporate check does not apply, so the default
                // branch issues a license from the same record.
                switch (newLicType)
                {
                    case FTLicense.LicenseType.Expired:
                        licType = newLicType;
                        break;
                    case FTLicense.LicenseType.ProfessionalPrivate:
                        licType = newLicType;
                        break;
                    case FTLicense.LicenseType.ProfessionalCorporate:
                        licType = newLicType;
                        break;
                    case FTLicense.LicenseType.StandardCorporate:
                        licType = newLicType;
                        break;
                    default:
                        licType = licMgr.IssueLicenseDb(connectionSettings, mainDBConnectionString, lic, macAddress, compName, subscription.Description, subscription.Name, currentVersion, clientID, clientIPAddress);
                        break;
                }
                licMgr = null;
            }
            catch (Exception ex)
            {
                // Desktop callers get a new exception carrying the msgLicenseErr resource text.
                // Web-service callers get Undefined, and the original message goes to the log.
                if (!isWebService)
                {
                    throw new Exception(Properties.Resources.msgLicenseErr);
                }
                licType = FTLicense.LicenseType.Undefined;
                FTLog.Error(ex.Message, "FTClientLicenseProvider", "GetLicenseType()");
            }
            return licType;
        }

        public FTLicense.LicenseType GetProfessionalPrivate
        {
            get
            {
                Version ver = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
                FTLicenseManager licMgr = new FTLicenseManager(isWebService, connectionSettings);
                return licMgr.IsProfessionalPrivate(ver.ToString());
            }
        }

        public FTLicense.LicenseType GetProfessionalCorporate
        {
            get
            {
                return FTLicense.LicenseType.Undefined;
            }
        }

        public FTLicense.LicenseType GetStandardCorporate
        {
            get
            {
                return FTLicense.LicenseType.Undefined;
            }
        }

        /// <summary>
        /// Only drops the subscription reference; the connection fields stay set.
        /// </summary>
        public void Dispose()
        {
            subscription = null;
        }

        public void CreateLicenseFile(FTLicense.LicenseType LicenseType)
        {
            return;
        }

        /// <summary>
        /// FTLicenseProvider fills the two slots through ref parameters, using the main-database
        /// string resolved in the constructor.
        /// </summary>
        public String[] GetDBNames()
        {
            FTLicenseProvider licProvider = new FTLicenseProvider();
            String[] names = new String[2];
            licProvider.GetDBNames(mainDBConnectionString, ref names[0], ref names[1]);
            licProvider = null;
            return names;
        }
    }
}
