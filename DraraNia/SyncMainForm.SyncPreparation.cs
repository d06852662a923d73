/*
 * Gets one subscription ready for a synchronization run, then starts its change tracking. It
 * points the shared syncAgent, localProvider and folderList at the subscription and builds the
 * remote server provider. It then fills in database credentials and authenticates the user for the
 * item's Authentication and WebServiceAuthentication modes, and checks the license when asked to.
 * Last, it registers the subscription's table, and its attachments, in a per-folder sync group.
 * The server provider must exist before authentication, because every AuthenticateUser call goes
 * through it. The userID found by the first authentication block carries into the second. Most
 * failure paths set the agent's state to Failed and return false, and message boxes appear only
 * when the run is not Scheduled.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Configuration;
using System.Reflection;
using Microsoft.Win32;

using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServerCe;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data.Server;

using JaldaRel.Configuration;

using JaldaRel.InternetService;
using JaldaRel.Client.Licensing;
using JaldaRel.Client.Controls;
using JaldaRel.Client.Images;
using JaldaRel.Client.OutlookItems;
using JaldaRel.Client.OutlookProvider;
using JaldaRel.Client.Synchronization;
using JaldaRel.Interfaces.Subscriptions;
using JaldaRel.Interfaces.Synchronization;
using JaldaRel.Subscriptions;
using JaldaRel.Log;
using JaldaRel.Data;
using JaldaRel.Forms;
using JaldaRel.Server.Authentication;
using JaldaRel.Server.Synchronization;
using JaldaRel.Utils.SystemMonitor;

using MySql.Data.MySqlClient;
using System.Data.SqlClient;
using System.Collections.ObjectModel;
using System.Timers;
using JaldaRel.Exceptions;
using System.Data.Sql;

namespace DraraNia
{
    public partial class SyncMainForm : Form, IFTIpcClient
    {
        /// <summary>
        /// Prepares for synchronization with the specified options.
        /// </summary>
        /// <param name="subscriptionItem">Subscription item to synchronize</param>
        /// <param name="syncOption">Synchronization option</param>
        /// <returns>True if ready to synchronize, otherwise False</returns>
        private bool PrepareForSynchronization(FTSubscriptionItem subscriptionItem, FTSyncOption syncOption,
            ref FTLicense.LicenseType licenseType, bool checkLicense)
        {
            // Both authentication blocks share this variable. Once either block gets a non-null
            // ID, the AuthenticateUser call that follows each block's switch is skipped, because
            // that call only runs while userID is still null.
            object userID = null;
            // The progress counters for this run start from zero before any work is done for the
            // new subscription.
            currentRowCount = 0;
            totalRowCount = 0;

            // The folder list marks this folder as the one being synchronized and clears its
            // progress text, so later progress or failure messages appear on the right row.
            folderList.SynchFolderID = subscriptionItem.FolderID;
            folderList.SetProgress(subscriptionItem.FolderID, "");

            // reset the sync agent
            syncAgent.Reset();

            // The local provider is pointed at this item before its later calls here: TableExists,
            // CreateSchema, the folder-name fix and change tracking all run against it.
            localProvider.SubscriptionItem = subscriptionItem;

            // set client custom properties
            subscriptionItem.BatchSize = FTSettings.BatchSize;

            // 1.1.2.13 Task 1082: Add support for a common webservice with multiple databases...
            // Create ServerSyncProvider
            ServerSyncProvider serverSyncProvider = this.CreateServerSyncProvider(subscriptionItem, syncOption);
            // A null provider ends preparation. No state, exception or message is set in this
            // method for this path.
            if (serverSyncProvider == null)
            {
                return false;
            }

            // set remote provider
            syncAgent.RemoteProvider = serverSyncProvider;

            // Get the authentication & credentials stored seperately in a .data file.
            // This credentials are used to connect to the database.
            // The stored credentials overwrite the credentials inside ConIP and ConInt
            // (1.1.2.20 Task 1948: Refurbish connection & authentication handling for analysis
            //                      and subscriptions
            if (string.IsNullOrEmpty(subscriptionItem.WebServiceUrl) && subscriptionItem.ConnectionSettings != null)
            {
                // This block runs only for direct database connections, which have no web service
                // URL. The settings object is changed in place: if credentials are read from a
                // file, its ConnectionString is replaced with the builder's output, so later
                // readers of ConnectionSettings see the injected user and password.
                ConnectionStringSettings connection = subscriptionItem.ConnectionSettings;
                System.Data.Common.DbConnectionStringBuilder builder =
                    FTDbConnection.CreateConnectionStringBuilder(connection);

                // These defaults are what a builder of any other type gets. Integrated security
                // counts as off and the password is null, so a credentials file is still required
                // and read, but no user or password is written into either typed builder.
                bool integratedSecurity = false;
                string password = null;

                SqlConnectionStringBuilder conIntSQLServer = null;
                MySqlConnectionStringBuilder conIntMySQLServer = null;
            
                // Only the SQL Server builder can report integrated security. MySQL connections
                // are always treated as non-integrated, so for them only an existing password
                // decides whether a file is needed.
                if (builder is SqlConnectionStringBuilder)
                {
                    conIntSQLServer = (SqlConnectionStringBuilder)builder;

                    integratedSecurity = conIntSQLServer.IntegratedSecurity;
                    password = conIntSQLServer.Password;
                }
                else if (builder is MySqlConnectionStringBuilder)
                {
                    conIntMySQLServer = (MySqlConnectionStringBuilder)builder;

                    integratedSecurity = false;
                    password = conIntMySQLServer.Password;
                }

                // A credentials file is used only when the connection has neither integrated
                // security nor a password. For example, "Integrated Security=true" or "Password=x"
                // in the connection string skips this whole branch.
                if (!integratedSecurity && string.IsNullOrEmpty(password))
                {
                    string credentials = subscriptionItem.Credentials;
                    string msg;

                    // An empty Credentials name fails at once, with a message naming the
                    // subscription's description. Scheduled runs skip the message box, so an
                    // unattended run never waits on a dialog.
                    if (string.IsNullOrEmpty(credentials))
                    {
                        msg = string.Format(Properties.Resources.msgCredentialsFileNotFound, subscriptionItem.Description);
                        if (syncOption != FTSyncOption.Scheduled)
                        {
                            MessageBox.Show(msg);
                        }
                        // Both the state and an FTException are set, so whoever reads the agent
                        // afterwards has the failure and its text.
                        syncAgent.FTSyncState = FTSyncState.Failed;
                        syncAgent.FTException = new FTException(msg);

                        return false;
                    }
                    else
                    {
                        // Append or replace .data extension
                        if (!credentials.ToLower().EndsWith(".data"))
                            credentials += ".data";

                        // Get path
                        string path = FTSettings.GetSubscriptionsPath(credentials);

                        // Unlike the empty-name case, this message names the full resolved path
                        // rather than the description.
                        if (!File.Exists(path))
                        { 
                            msg = string.Format(Properties.Resources.msgCredentialsFileNotFound, path);
                            if (syncOption != FTSyncOption.Scheduled)
                            {
                                MessageBox.Show(msg);
                            }
                            syncAgent.FTSyncState = FTSyncState.Failed;
                            syncAgent.FTException = new FTException(msg);

                            return false;
                        }
                        else
                        {
                            try
                            {
                                // Decrypt fills the UserName and Password of the container that
                                // was built from the file at this path. The authentication object
                                // is disposed when the block ends.
                                using (FTAuthentication authentication = new FTAuthentication())
                                {
                                    FTCredentials credentialsContainer = new FTCredentials(path);

                                    authentication.Decrypt(credentialsContainer);

                                    // Each typed builder is the same object as builder, only cast.
                                    // Setting its UserID and Password here is what makes
                                    // builder.ConnectionString carry the decrypted values.
                                    if (conIntSQLServer != null)
                                    {
                                        conIntSQLServer.UserID = credentialsContainer.UserName;
                                        conIntSQLServer.Password = credentialsContainer.Password;
                                    }
                                    else if (conIntMySQLServer != null)
                                    {
                                        conIntMySQLServer.UserID = credentialsContainer.UserName;
                                        conIntMySQLServer.Password = credentialsContainer.Password;
                                    }

                                    connection.ConnectionString = builder.ConnectionString;

                                    credentialsContainer = null;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception from reading or decrypting the file is reported as
                                // its message with an "FTAuthentication: " prefix.
                                string exceptionMsg = "FTAuthentication: " + ex.Message;

                                if (syncOption != FTSyncOption.Scheduled)
                                {
                                    MessageBox.Show(exceptionMsg);
                                }
                                syncAgent.FTSyncState = FTSyncState.Failed;
                                syncAgent.FTException = new FTException(exceptionMsg);

                                return false;
                            }
                        }
                    }
                }

                // The flag is stored on the item on every pass through this block, whether or not
                // a file was read.
                subscriptionItem.IntegratedSecurity = integratedSecurity;
            }


            // 1.1.2.24 Task 1081: Enhance administration for authentication
            // Load the authentication & credentials stored seperately in a .data file.
            // This credentials are used to connect to the administration service.
            // The stored credentials overwrite the credentials inside Properties.
            if (subscriptionItem.Authentication == FTAuthenticationMode.Custom ||
                subscriptionItem.Authentication == FTAuthenticationMode.Windows)
            {
                // The user and password collected in the switch feed the AuthenticateUser call
                // after it. In Windows mode the password stays null.
                string user = null;
                string password = null;

                switch (subscriptionItem.Authentication)
                {
                    case FTAuthenticationMode.Custom:
                        {
                            // The file name comes from the subscription name with spaces and
                            // colons removed. For example, "Sales: East" gives
                            // "UserCredentials_SalesEast.data", resolved under the subscriptions
                            // folder.
                            string credentials = string.Format("UserCredentials_{0}.data",
                                subscriptionItem.Name);

                            credentials = credentials.Replace(" ", string.Empty).Replace(":", string.Empty);

                            string path = FTSettings.GetSubscriptionsPath(credentials);

                            // When a saved file exists, its credentials are used without asking,
                            // and authentication happens after the switch.
                            if (File.Exists(path))
                            {
                                try
                                {
                                    using (FTAuthentication authentication = new FTAuthentication())
                                    {
                                        FTCredentials credentialsContainer = new FTCredentials(path);

                                        authentication.Decrypt(credentialsContainer);

                                        user = credentialsContainer.UserName;
                                        password = credentialsContainer.Password;

                                        subscriptionItem.UserName = user;

                                        credentialsContainer = null;
                                    }
                                }
                                catch (Exception)
                                {
                                    // A failure to read or decrypt the saved file is reported as
                                    // "not authenticated", not with the exception's text.
                                    string msg = Properties.Resources.msgUserNotAuthenticated;
                                    if (syncOption != FTSyncOption.Scheduled)
                                    {
                                        MessageBox.Show(msg);
                                    }
                                    syncAgent.FTSyncState = FTSyncState.Failed;
                                    syncAgent.FTException = new FTException(msg);

                                    return false;
                                }
                            }
                            else
                            {
                                // With no saved file a login dialog would be needed, so a
                                // Scheduled run fails instead and never prompts.
                                if (syncOption == FTSyncOption.Scheduled)
                                {
                                    string msg = Properties.Resources.msgUserNotAuthenticated;

                                    syncAgent.FTSyncState = FTSyncState.Failed;
                                    syncAgent.FTException = new FTException(msg);

                                    return false;
                                }
                                else
                                {
                                    // The dialog starts with the item's current user name and with
                                    // RememberMe cleared, so credentials are saved only if the
                                    // user ticks it this time.
                                    using (Login form = new Login())
                                    {
                                        form.UserName = subscriptionItem.UserName;
                                        form.RememberMe = false;

                                        form.Subscription = "Subscription: " + subscriptionItem.Subscription.Description;
                                        form.StartPosition = FormStartPosition.CenterParent;

                                        DialogResult result = DialogResult.None;
                                        // The loop repeats until the result is OK or Cancel. A
                                        // failed authentication sets the result back to None,
                                        // which shows the dialog again.
                                        while (result != DialogResult.Cancel && result != DialogResult.OK)
                                        {
                                            result = form.ShowDialog(this);
                                            // Cancel sets the state to Failed but no FTException,
                                            // and the method returns false at once.
                                            if (result == DialogResult.Cancel)
                                            {
                                                syncAgent.FTSyncState = FTSyncState.Failed;
                                                return false;
                                            }

                                            user = form.UserName;
                                            password = form.Password;

                                            string domain = form.Domain;
                                            if (!string.IsNullOrEmpty(domain))
                                            {
                                                user = domain + @"\" + user;
                                            }

                                            subscriptionItem.UserName = user;

                                            // Credentials are encrypted to the same path the file
                                            // branch reads, so the next run skips the dialog. This
                                            // happens before AuthenticateUser, so the file is
                                            // written even for a password that then fails.
                                            if (form.RememberMe)
                                            {
                                                try
                                                {
                                                    using (FTAuthentication authentication = new FTAuthentication())
                                                    {
                                                        FTCredentials credentialsContainer =
                                                            new FTCredentials(path);

                                                        credentialsContainer.UserName = user;
                                                        credentialsContainer.Password = password;

                                                        authentication.Encrypt(credentialsContainer);

                                                        credentialsContainer = null;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    string exceptionMsg = "FTAuthentication: " + ex.Message;
                                                    if (syncOption != FTSyncOption.Scheduled)
                                                    {
                                                        MessageBox.Show(exceptionMsg);
                                                    }
                                                    syncAgent.FTSyncState = FTSyncState.Failed;
                                                    syncAgent.FTException = new FTException(exceptionMsg);

                                                    return false;
                                                }
                                            }

                                            // Only the password is passed to the provider. A
                                            // non-null ID is stored on the item, ends the loop
                                            // with OK, and keeps the call after the switch from
                                            // running again.
                                            userID = ((IFTDbServerSyncProvider)serverSyncProvider).AuthenticateUser(form.Password);

                                            // 1.0.0.11: Fix close form
                                            if (userID != null)
                                            {
                                                subscriptionItem.UserID = userID;
                                                result = DialogResult.OK;
                                            }
                                            else
                                            {
                                                MessageBox.Show(this, Properties.Resources.msgNotAuthenticated,
                                                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                                result = DialogResult.None;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    case FTAuthenticationMode.Windows:
                        using (WindowsIdentity identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Read))
                        {
                            user = identity.Name;

                            subscriptionItem.UserName = identity.Name;
                        }
                        break;
                    case FTAuthenticationMode.Server:
                        break;
                }

                // This runs for Custom credentials read from a file and for Windows mode. After a
                // successful login through the dialog, userID is already set and this step is
                // skipped.
                if (userID == null)
                {
                    userID = ((IFTDbServerSyncProvider)serverSyncProvider).AuthenticateUser(password);

                    if (userID == null)
                    {
                        // Only a User-started run gets the message box, and that branch sets no
                        // state or exception. Every other option, Scheduled included, writes the
                        // failure to the folder's progress text and sets the agent's exception and
                        // Failed state.
                        if (syncOption != FTSyncOption.Scheduled && syncOption == FTSyncOption.User)
                        {
                            // 1.1.2.9 Task 858: Fix several problems regarding the general administration
                            MessageBox.Show(Properties.Resources.msgUserNotAuthenticated);
                        }
                        else
                        {
                            folderList.SetProgress(subscriptionItem.FolderID, Properties.Resources.progressSynchronizationFailed +
                                " (" + Properties.Resources.msgUserNotAuthenticated + ")");

                            syncAgent.FTException = new FTException(Properties.Resources.msgUserNotAuthenticated);

                            syncAgent.FTSyncState = FTSyncState.Failed;
                        }
                        return false;
                    }
                    else
                    {
                        // The ID is kept on the item, and later it is bound as the
                        // "@FT_SyncUserID" sync parameter.
                        subscriptionItem.UserID = userID;
                    }
                }
            }

            // Get the authentication & credentials stored seperately in a .data file.
            // This credentials are used to connect to the administration service.
            // The stored credentials overwrite the credentials inside ConIP and ConInt
            // (1.1.2.20 Task 1948: Refurbish connection & authentication handling for analysis
            //                      and subscriptions
            if (subscriptionItem.WebServiceAuthentication == FTAuthenticationMode.Custom ||
                subscriptionItem.WebServiceAuthentication == FTAuthenticationMode.Windows)
            {
                // This block repeats the first one, but for WebServiceAuthentication. It uses the
                // same server provider and the same UserCredentials file name, so both modes read
                // and write one saved file per subscription.
                string user = null;
                string password = null;

                switch (subscriptionItem.WebServiceAuthentication)
                {
                    case FTAuthenticationMode.Custom:
                        {
                            // Same naming rule as the first block: spaces and colons are removed
                            // from the subscription name before the ".data" file is resolved.
                            string credentials = string.Format("UserCredentials_{0}.data",
                                subscriptionItem.Name);

                            credentials = credentials.Replace(" ", string.Empty).Replace(":", string.Empty);

                            string path = FTSettings.GetSubscriptionsPath(credentials);

                            // A saved file is decrypted silently. It sets the user name and the
                            // password that is used after the switch.
                            if (File.Exists(path))
                            {
                                try
                                {
                                    using (FTAuthentication authentication = new FTAuthentication())
                                    {
                                        FTCredentials credentialsContainer = new FTCredentials(path);

                                        authentication.Decrypt(credentialsContainer);

                                        user = credentialsContainer.UserName;
                                        password = credentialsContainer.Password;

                                        subscriptionItem.UserName = user;

                                        credentialsContainer = null;
                                    }
                                }
                                catch (Exception)
                                {
                                    // As in the first block, any decryption failure becomes a
                                    // plain "not authenticated" failure.
                                    string msg = Properties.Resources.msgUserNotAuthenticated;

                                    if (syncOption != FTSyncOption.Scheduled)
                                    {
                                        MessageBox.Show(msg);
                                    }
                                    syncAgent.FTSyncState = FTSyncState.Failed;
                                    syncAgent.FTException = new FTException(msg);

                                    return false;
                                }
                            }
                            else
                            {
                                // Scheduled runs cannot prompt, so a missing file fails here with
                                // state and exception set.
                                if (syncOption == FTSyncOption.Scheduled)
                                {
                                    string msg = Properties.Resources.msgUserNotAuthenticated;

                                    syncAgent.FTSyncState = FTSyncState.Failed;
                                    syncAgent.FTException = new FTException(msg);

                                    return false;
                                }
                                else
                                {
                                    // Custom mode with no saved file still opens this dialog even
                                    // when the first block has already authenticated. The dialog's
                                    // result then overwrites the stored user name and ID.
                                    using (Login form = new Login())
                                    {
                                        form.UserName = subscriptionItem.UserName;
                                        form.RememberMe = false;

                                        form.Subscription = "Subscription: " + subscriptionItem.Subscription.Description;
                                        form.StartPosition = FormStartPosition.CenterParent;

                                        DialogResult result = DialogResult.None;
                                        while (result != DialogResult.Cancel && result != DialogResult.OK)
                                        {
                                            // The dialog is modal to this form and repeats until
                                            // OK or Cancel. Cancel marks the state Failed without
                                            // an exception.
                                            result = form.ShowDialog(this);
                                            if (result == DialogResult.Cancel)
                                            {
                                                syncAgent.FTSyncState = FTSyncState.Failed;
                                                return false;
                                            }

                                            user = form.UserName;
                                            password = form.Password;

                                            string domain = form.Domain;
                                            if (!string.IsNullOrEmpty(domain))
                                            {
                                                user = domain + @"\" + user;
                                            }

                                            subscriptionItem.UserName = user;

                                            // Ticking RememberMe encrypts the entered user and
                                            // password to the shared file before authentication is
                                            // tried.
                                            if (form.RememberMe)
                                            {
                                                try
                                                {
                                                    using (FTAuthentication authentication = new FTAuthentication())
                                                    {
                                                        FTCredentials credentialsContainer =
                                                            new FTCredentials(path);

                                                        credentialsContainer.UserName = user;
                                                        credentialsContainer.Password = password;

                                                        authentication.Encrypt(credentialsContainer);

                                                        credentialsContainer = null;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    string exceptionMsg = "FTAuthentication: " + ex.Message;

                                                    if (syncOption != FTSyncOption.Scheduled)
                                                    {
                                                        MessageBox.Show(exceptionMsg);
                                                    }
                                                    syncAgent.FTSyncState = FTSyncState.Failed;
                                                    syncAgent.FTException = new FTException(exceptionMsg);

                                                    return false;
                                                }
                                            }

                                            // Success stores the ID on the item and sets the
                                            // result to OK, which leaves the loop. Failure shows a
                                            // message and sets the result to None, which loops
                                            // again.
                                            userID = ((IFTDbServerSyncProvider)serverSyncProvider).AuthenticateUser(form.Password);

                                            // 1.0.0.11: Fix close form
                                            if (userID != null)
                                            {
                                                subscriptionItem.UserID = userID;
                                                result = DialogResult.OK;
                                            }
                                            else
                                            {
                                                MessageBox.Show(this, Properties.Resources.msgNotAuthenticated,
                                                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                                result = DialogResult.None;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    case FTAuthenticationMode.Windows:
                        // The current Windows identity's name becomes the user name. No password
                        // is collected.
                        using (WindowsIdentity identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Read))
                        {
                            user = identity.Name;

                            subscriptionItem.UserName = identity.Name;
                        }
                        break;
                    case FTAuthenticationMode.Server:
                        break;
                }

                // When the first block has already authenticated, userID is non-null and this step
                // makes no AuthenticateUser call.
                if (userID == null)
                {
                    userID = ((IFTDbServerSyncProvider)serverSyncProvider).AuthenticateUser(password);

                    if (userID == null)
                    {
                        // As before, only User-started runs get a message box, and they set no
                        // state. All other options record the failure on the folder row and on the
                        // agent.
                        if (syncOption != FTSyncOption.Scheduled && syncOption == FTSyncOption.User)
                        {
                            // 1.1.2.9 Task 858: Fix several problems regarding the general administration
                            MessageBox.Show(Properties.Resources.msgUserNotAuthenticated);
                        }
                        else
                        {
                            folderList.SetProgress(subscriptionItem.FolderID, Properties.Resources.progressSynchronizationFailed +
                                " (" + Properties.Resources.msgUserNotAuthenticated + ")");

                            syncAgent.FTException = new FTException(Properties.Resources.msgUserNotAuthenticated);
                            
                            syncAgent.FTSyncState = FTSyncState.Failed;
                        }
                        return false;
                    }
                    else
                    {
                        // The ID is stored on the item for the sync parameter set further down.
                        subscriptionItem.UserID = userID;
                    }
                }
            }

            // skip license check if it's just downloading attachments
            if (checkLicense)
            {
                // check if license is valid
                // user must have a license to sync


                // Update progress text
                folderList.SetProgress(subscriptionItem.FolderID, Properties.Resources.licenseChecking);

                // obtain prof-version-license path...
                FTLicenseManager profcorporateLicenseManager = new FTLicenseManager(
                    false,
                    null);

                // The license manager gives the location of the professional/corporate license
                // file. The rest of the block runs only if that file exists.
                String licensepath = profcorporateLicenseManager.GetProfCorporateLicensePath();

                // check current client assembly version...
                Version requiredAssemblyVersion =
                    System.Reflection.Assembly.GetEntryAssembly().GetName().Version;

                // check if license file exist and the version is loadable — if all is fine, then a
                // non-null requiredAssemblyVersion value should get returned...
                if (File.Exists(licensepath)
                    &&
                    requiredAssemblyVersion != null
                    &&
                    profcorporateLicenseManager != null)
                {
                    // create new FTLicenseProvider
                    FTLicenseProvider licProvider =
                        new FTLicenseProvider();

                    // get corporate license…
                    FTLicense licFile =
                        licProvider.GetLicFile(licensepath);

                    // check for available subscription...
                    FTSubscription subscription =
                        null;

                    // The license file's SubscriptionName picks the subscription from the form's
                    // subscriptions dictionary. With no match, licenseType keeps its incoming
                    // value.
                    if (subscriptions.TryGetValue(licFile.SubscriptionName, out subscription)
                        &&
                        subscription != null)
                    {
                        // {begin using client license provider...}
                        using (IFTClientLicenseProvider clientLicense =
                                   this.CreateClientLicenseProvider(subscription, subscriptionItem.FolderName, syncOption))
                        {
                            // create new client license provider...
                            if (clientLicense == null)
                            {
                                // A null client license provider ends preparation with no state or
                                // message set here.
                                return false;
                            }

                            // create new attributes...
                            Guid machineAttribute =
                                Guid.Empty;
                            // The client attribute starts as the string form of Guid.Empty and is
                            // replaced by the local provider's ClientId whenever a local provider
                            // exists.
                            string clientAttribute =
                                machineAttribute.ToString();

                            // get client id...
                            if (localProvider != null)
                            {
                                clientAttribute = localProvider.ClientId.ToString();
                            }

                            // create and de-serialize profcorporate license…
                            if (clientLicense != null)
                            {
                                try
                                {
                                    // The license type is asked for using the subscription's web
                                    // service URL, the entry assembly's version and the client
                                    // attribute, and then written out as a license file. Any
                                    // exception here is caught and ignored. If GetLicenseType
                                    // throws, licenseType is left unchanged.
                                    licenseType =
                                        clientLicense.GetLicenseType(
                                            subscriptionItem.Subscription.WebServiceUrl,
                                            null,
                                            null,
                                            requiredAssemblyVersion.ToString(),
                                            clientAttribute,
                                            string.Empty);

                                    clientLicense.CreateLicenseFile(licenseType);
                                }
                                catch
                                {

                                }
                            }
                        }
                    }

                    subscription = null;
                    licFile = null;
                }

                profcorporateLicenseManager = null;

                // Only CorporateTryDown and ProfessionalCorporate end the license check here. Any
                // other type, including one just returned by the corporate file, goes through the
                // subscription's own license check below.
                if (licenseType != FTLicense.LicenseType.CorporateTryDown && licenseType != FTLicense.LicenseType.ProfessionalCorporate)
                {
                    if (subscriptionItem.Subscription != null)
                    {
                        // A legacy web-service subscription has no admin URL and no admin
                        // connection, but does have a web service URL. It is given NoLicense,
                        // which leads into the no-license handling below.
                        if (string.IsNullOrEmpty(subscriptionItem.Subscription.AdminWebServiceUrl) &&
                            string.IsNullOrEmpty(subscriptionItem.Subscription.AdminConnectionName) &&
                            !string.IsNullOrEmpty(subscriptionItem.Subscription.WebServiceUrl))
                        {
                            // don't get licenses for legacy WebService...
                            licenseType = FTLicense.LicenseType.NoLicense;
                        }
                        else
                        {
                            // {begin using client license provider...}
                            using (IFTClientLicenseProvider clientLicense =
                                       this.CreateClientLicenseProvider(subscriptionItem.Subscription, subscriptionItem.FolderName, syncOption))
                            {
                                // create new client license provider...
                                if (clientLicense == null)
                                {
                                    return false;
                                }

                                // The client attribute is built the same way as in the corporate
                                // path: Guid.Empty's string form unless a local provider supplies
                                // its ClientId.
                                Guid machineAttribute =
                                    Guid.Empty;

                                string clientAttribute =
                                    machineAttribute.ToString();
                                if (localProvider != null)
                                {
                                    clientAttribute = localProvider.ClientId.ToString();
                                }

                                // Unlike the corporate path, a failure here is fatal. It sets
                                // Failed with a cannot-connect exception, and shows a balloon for
                                // interactive runs, or for a scheduled run that is the first
                                // synchronization.
                                try
                                {
                                    licenseType =
                                        clientLicense.GetLicenseType(
                                            subscriptionItem.Subscription.WebServiceUrl,
                                            null,
                                            null,
                                            requiredAssemblyVersion.ToString(),
                                            clientAttribute,
                                            string.Empty);
                                    clientLicense.CreateLicenseFile(licenseType);
                                }
                                catch
                                {
                                    this.syncAgent.FTSyncState = FTSyncState.Failed;
                                    this.syncAgent.FTException = new FTException(Properties.Resources.msgCannotConnectServer);

                                    if (syncOption != FTSyncOption.Scheduled || this.firstSynchronization)
                                    {
                                        ShowBalloonError(Properties.Resources.txtBalloonTitleSyncFailed,
                                            string.Format(Properties.Resources.txtBalloonBodySyncFailed, subscriptionItem.FolderName),
                                            Properties.Resources.msgCannotConnectServer);
                                    }
                                    return false;
                                }
                            }
                        }
                    }

                    // NoLicense and Undefined are the only types that stop here. An interactive
                    // user who answers OK in the no-license dialog turns the type into
                    // CorporateTryDown, and synchronization goes on.
                    if (licenseType == FTLicense.LicenseType.NoLicense || licenseType == FTLicense.LicenseType.Undefined)
                    {
                        if (syncOption != FTSyncOption.Scheduled)
                        {
                            string msgInsertion = string.Empty;
                            if (subscriptionItem.Subscription != null && !string.IsNullOrEmpty(subscriptionItem.Subscription.Description))
                            {
                                msgInsertion = subscriptionItem.Subscription.Description;
                            }

                            // 1.1.2.4 Task 1405: Create a cancel button for the NoLicense window
                            // 1.1.2.24 Task 1081: Enhance administration for authentication
                            using (FormNoLicense noLicense = new FormNoLicense(msgInsertion))
                            {
                                DialogResult result = noLicense.ShowDialog(this);
                                if (result == DialogResult.OK)
                                {
                                    licenseType = FTLicense.LicenseType.CorporateTryDown;
                                }
                            }
                        }

                        // If the type is still not CorporateTryDown, the message is chosen as
                        // follows: NoLicense gives "license not found", Undefined gives "license
                        // invalid". Only the exception is set here, not the Failed state.
                        string msg = string.Empty;

                        // not required NoLicense or Trialdown, so further license handling is necessary...
                        if (licenseType != FTLicense.LicenseType.CorporateTryDown)
                        {
                            // handle license alerts...
                            if (licenseType == FTLicense.LicenseType.NoLicense)
                            {
                                msg = Properties.Resources.msgLicenseNotFound;
                            }
                            else
                            {
                                msg = Properties.Resources.msgLicenseIsInvalid;
                            }
                            syncAgent.FTException = new FTException(msg);

                            return false;
                        }
                    }


                }
            }

            // Now build the schemas.
            folderList.SetProgress(subscriptionItem.FolderID, Properties.Resources.progressBuildingObjects);

            // The parameter key is bound to the item's UserID, which the authentication blocks set
            // when they run. The server side can then filter by the synchronizing user.
            string key = "@FT_SyncUserID";
            if (serverSyncProvider is FTDbServerSyncProvider)
            {
                object dbClient = ((FTDbServerSyncProvider)serverSyncProvider).Connection.DbClient;
            }

            syncAgent.SyncParameters.Add(key, subscriptionItem.UserID);

            // The group name is built from the folder ID, for example "Group #42". The attachment
            // tables added later join this same group.
            SyncGroup group = new SyncGroup("Group #" + subscriptionItem.FolderID);
            // The table list is cleared first, so only tables configured for this subscription are
            // synchronized in this run.
            syncAgent.Configuration.SyncTables.Clear();
            {
                // Existence is checked before the SyncTable is built. It decides whether the
                // schema has to be fetched and created locally.
                bool isTableExisting = localProvider.TableExists(subscriptionItem.TableName);
                SyncTable local = new SyncTable(subscriptionItem.TableName);
                {
                    // The sync direction comes from the item, and the table joins the per-folder
                    // group.
                    local.SyncDirection = subscriptionItem.SyncDirection;
                    local.SyncGroup = group;

                    if (isTableExisting)
                    {
                        // An existing local table is used as it is. The agent fails rather than
                        // recreating it.
                        local.CreationOption = TableCreationOption.UseExistingTableOrFail;
                    }
                    else
                    {
                        // Server's schema is read over the remote provider (in case of a web service, the remote
                        // provider CANNOT be connected to the db directly) and the local table is created from it.
                        local.CreationOption = TableCreationOption.CreateNewTableOrFail;
                        Collection<string> tables = new Collection<string>();
                        tables.Add(subscriptionItem.TableName);
                        // The schema is read through the remote provider for this single table.
                        SyncSchema serverSchema = serverSyncProvider.GetSchema(tables, null);
                        // The local table is created inside a local-provider transaction that is
                        // committed with true. The creation option is then set back to
                        // UseExistingTableOrFail, because the table now exists and the agent must
                        // not try to create it again.
                        localProvider.BeginTransaction(null);

                        localProvider.CreateSchema(local, serverSchema);
                        localProvider.EndTransaction(true, null);
                        local.CreationOption = TableCreationOption.UseExistingTableOrFail;
                    }
                    syncAgent.Configuration.SyncTables.Add(local);

                    // Attachment tables are prepared after the main table is registered. They get
                    // the same group and server provider.
                    PrepareAttachmentsForSynchronization(subscriptionItem, group, serverSyncProvider);

                    // Finally go...
                    btnSync.Enabled = false;
                    // During the run the Sync button is disabled and Stop is enabled. The status
                    // line shows the item's display text.
                    btnStop.Enabled = true;
                    statusText.Text = Properties.Resources.progressSynchronizing + subscriptionItem.DisplayText;

                    // When the Outlook session renames the folder, the list row's text is
                    // refreshed. The method's final result is whatever DoAsyncChangeTracking
                    // returns, so true means ready to synchronize.
                    bool folderNameFixed = localProvider.OutlookSession.FixFolderName(subscriptionItem);
                    if (folderNameFixed)
                    {
                        FTListViewItem item = folderList.GetItem(subscriptionItem.FolderID);
                        item.Text = subscriptionItem.DisplayText;
                    }

                    // 1.2.0 Feature 2194: Change tracking task management
                    return localProvider.DoAsyncChangeTracking();
                }
            }
        }
    }
}
