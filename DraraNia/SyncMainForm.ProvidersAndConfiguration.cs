/*
 * Connects the main tray form to its sync providers and configuration: it builds the remote
 * database, subscription and license providers, either locally or through web service proxies, and
 * turns the sync agent's batch progress and applied inserts into UI updates and local primary-key
 * updates. Handlers raised by the sync agent re-invoke themselves on the UI thread before touching
 * controls. The provider factories return null when a service cannot be reached, recording the
 * failure on syncAgent and sometimes showing a tray balloon whose detail a later click reveals.
 * Configuration changes are coordinated with a running synchronization through
 * canStartSynchronization and pendingAction.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;

namespace DraraNia
{
	/// <summary>
	/// Desc: Main Form
	/// </summary>
	public partial class SyncMainForm : System.Windows.Forms.Form, JaldaRel.Utils.SystemMonitor.IFTIpcClient
	{
		#region Private Methods

		/// <summary>
		/// RemoteProvider changes applied event handler.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void RemoteProvider_ChangesApplied(object sender, Microsoft.Synchronization.Data.ChangesAppliedEventArgs e)
		{
			// The event can arrive on a worker thread, so the handler calls itself again on the UI
			// thread with the same arguments and returns, so the body below runs once, on the UI
			// thread.
			if (this.InvokeRequired)
			{
				this.Invoke(new EventHandler<Microsoft.Synchronization.Data.ChangesAppliedEventArgs>(RemoteProvider_ChangesApplied), sender, e);
				return;
			}

			// Only the first table of the applied dataset is inspected, and only when it holds at
			// least one row; every other case skips straight to DoEvents.
			if (e.Context != null &&
				e.Context.DataSet != null &&
				e.Context.DataSet.Tables.Count > 0 &&
				e.Context.DataSet.Tables[0].Rows.Count > 0)
			{
				// A failure here is only traced, so a key that was not written back does not abort
				// the synchronization session.
				try
				{
					// Update primary key in outlook.
					System.Data.DataTable changesApplied = 
						e.Context.DataSet.Tables[0].GetChanges(System.Data.DataRowState.Added);
					// GetChanges returns null when no row is in the Added state, so both the null
					// and empty checks are needed before handing the rows to the local provider.
					if (changesApplied != null && changesApplied.Rows.Count > 0)
					{
						((JaldaRel.Client.Synchronization.FTOutlookSyncProvider)syncAgent.LocalProvider).UpdatePrimaryKey(changesApplied);
					}
				}
				catch (System.Exception ex)
				{
					System.Diagnostics.Trace.WriteLine("MainForm.RemoteProvider_ChangesApplied: " + ex.Message);
				}
			}

			// Pumps pending window messages so the form stays responsive while the sync agent
			// keeps raising events.
			System.Windows.Forms.Application.DoEvents();
		}

		/// <summary>
		/// SyncAgent synchronization session state changed event handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void SyncAgent_SessionStateChanged(object sender, Microsoft.Synchronization.SessionStateChangedEventArgs e)
		{
		}

		/// <summary>
		/// SyncAgent synchronization session progress event handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void SyncAgent_SessionProgress(object sender, Microsoft.Synchronization.SessionProgressEventArgs e)
		{
			// Same UI-thread marshalling as the changes-applied handler: the invoked call does the
			// work and this call exits.
			if (this.InvokeRequired)
			{
				this.Invoke(new EventHandler<Microsoft.Synchronization.SessionProgressEventArgs>(SyncAgent_SessionProgress), sender, e);
				return;
			}

			if (e.BatchProgress != null)
			{
				// The cast yields null when the progress object is not a SyncGroupProgress; each
				// stage test below checks for that before reading its totals.
				Microsoft.Synchronization.Data.SyncGroupProgress tableInfo = e.BatchProgress.Progress as Microsoft.Synchronization.Data.SyncGroupProgress;

				// The sender is cast directly to FTSyncAgent, so this handler expects to be
				// attached only to that agent type; the remote provider may still not be an
				// IFTDbServerSyncProvider, in which case both counters keep their earlier values.
				JaldaRel.Interfaces.Synchronization.IFTDbServerSyncProvider remoteProvider = ((JaldaRel.Client.Synchronization.FTSyncAgent)sender).RemoteProvider as JaldaRel.Interfaces.Synchronization.IFTDbServerSyncProvider;
				if (remoteProvider != null)
				{
					// The provider's own RowCount wins; the group's TotalChanges is used only when
					// RowCount is zero.
					this.totalRowCount = remoteProvider.RowCount;
					if (this.totalRowCount == 0 && e.BatchProgress.Progress != null && tableInfo != null)
					{
						this.totalRowCount = tableInfo.TotalChanges;
					}

					// The position is estimated from whole batches, for example batch 3 with a
					// batch size of 100 reports 300 rows, so it can run ahead of the true count in
					// the last, partial batch.
					this.currentRowCount = e.BatchProgress.BatchNumber * remoteProvider.BatchSize;
				}

				// A null message means no progress update is sent for this event.
				string progressValue = null;
				// Applying and getting stages only produce a message when the group has changes of
				// that kind (deletes, inserts or updates); downloading and uploading always
				// produce one.
				if (e.SyncStage == Microsoft.Synchronization.SyncStage.ApplyingDeletes && tableInfo != null && tableInfo.TotalDeletes > 0)
				{
					progressValue = Properties.Resources.progressApplyingServerDeletes;
				}
				else if (e.SyncStage == Microsoft.Synchronization.SyncStage.ApplyingInserts && tableInfo != null && tableInfo.TotalInserts > 0)
				{
					progressValue = Properties.Resources.progressApplyingServerInserts;
				}
				else if (e.SyncStage == Microsoft.Synchronization.SyncStage.ApplyingUpdates && tableInfo != null && tableInfo.TotalUpdates > 0)
				{
					progressValue = Properties.Resources.progressApplyingServerUpdates;
				}
				else if (e.SyncStage == Microsoft.Synchronization.SyncStage.GettingDeletes && tableInfo != null && tableInfo.TotalDeletes > 0)
				{
					progressValue = Properties.Resources.progressGettingServerDeletes;
				}
				else if (e.SyncStage == Microsoft.Synchronization.SyncStage.GettingInserts && tableInfo != null && tableInfo.TotalInserts > 0)
				{
					progressValue = Properties.Resources.progressGettingServerInserts;
				}
				else if (e.SyncStage == Microsoft.Synchronization.SyncStage.GettingUpdates && tableInfo != null && tableInfo.TotalUpdates > 0)
				{
					progressValue = Properties.Resources.progressGettingServerUpdates;
				}
				else if (e.SyncStage == Microsoft.Synchronization.SyncStage.DownloadingChanges)
				{
					progressValue = Properties.Resources.progressDownloadingServerChanges;
				}
				else if (e.SyncStage == Microsoft.Synchronization.SyncStage.UploadingChanges)
				{
					progressValue = Properties.Resources.progressUploadingClientChanges;
				}

				if (progressValue != null)
				{
					// The progress is reported against the folder of the local provider's current
					// subscription item, with the counters computed above.
					this.SetProgress(progressValue, this.currentRowCount, this.totalRowCount, localProvider.SubscriptionItem.FolderID);
				}
			}
		}

		/// <summary>
		/// Creates a subscription provider.
		/// </summary>
		/// <param name="subscription"></param>
		/// <returns></returns>
		private JaldaRel.Interfaces.Subscriptions.IFTSubscriptionProvider CreateSubscriptionProvider(JaldaRel.Subscriptions.FTSubscription subscription)
		{
			// Kept outside the try so the configured proxy can be wrapped after the block
			// succeeds.
			DraraNia.FTSubscriptionProviderService.FTSubscriptionProviderService subscriptionProvider = null;

			try
			{
				subscriptionProvider = new DraraNia.FTSubscriptionProviderService.FTSubscriptionProviderService();
				// When the subscription has no URL, the proxy keeps its built-in default address.
				if (!String.IsNullOrEmpty(subscription.WebServiceUrl))
				{
					subscriptionProvider.Url = subscription.WebServiceUrl;
				}

				
				// Windows mode sends the current user's credentials; Forms mode instead keeps a
				// cookie container so a session cookie from the login redirect is reused on later
				// calls.
				if (subscription.Authentication == JaldaRel.Subscriptions.FTAuthenticationMode.Windows)
				{
					subscriptionProvider.UseDefaultCredentials = true;
				}
				else if (subscription.Authentication == JaldaRel.Subscriptions.FTAuthenticationMode.Forms)
				{
					subscriptionProvider.AllowAutoRedirect = true;
					subscriptionProvider.CookieContainer = new System.Net.CookieContainer();
					subscriptionProvider.UseDefaultCredentials = false;
					subscriptionProvider.PreAuthenticate = true;
				}

				// Discover contacts the service, so an unreachable or misconfigured endpoint fails
				// here rather than during synchronization.
				subscriptionProvider.Discover();
			}
			catch (System.Exception ex)
			{
				// The failure is only logged; callers receive null and must check for it.
				JaldaRel.Log.FTLog.Error(ex.Message);
				return null;
			}

			// Only a discovered service is wrapped, so the proxy is never built around an
			// unreachable endpoint.
			return new FTSubscriptionProviderServiceProxy(subscriptionProvider, subscription);
		}

		/// <summary>
		/// Create a sync provider
		/// </summary>
		/// <param name="subscriptionItem"></param>
		/// <returns></returns>
		private Microsoft.Synchronization.Data.ServerSyncProvider CreateServerSyncProvider(JaldaRel.Subscriptions.FTSubscriptionItem subscriptionItem, JaldaRel.Client.Synchronization.FTSyncOption syncOption)
		{
			// If WebServiceUrl is empty create a sync provider and return it.
			if (String.IsNullOrEmpty(subscriptionItem.WebServiceUrl))
			{
				// With no web service URL the server provider runs in-process against the
				// subscription item directly, with no connection step that could fail here.
				JaldaRel.Server.Synchronization.FTDbServerSyncProvider dbServerSyncProvider = new JaldaRel.Server.Synchronization.FTDbServerSyncProvider(subscriptionItem);

				// Hook up the events for diagnostic purposes.
				dbServerSyncProvider.ChangesApplied += new EventHandler<Microsoft.Synchronization.Data.ChangesAppliedEventArgs>(this.RemoteProvider_ChangesApplied);
				// Both provider kinds get the same two handlers, so progress and primary-key
				// updates behave the same locally and through the web service.
				dbServerSyncProvider.SyncProgress += new EventHandler<Microsoft.Synchronization.Data.SyncProgressEventArgs>(this.RemoteProvider_SyncProgress);
				return dbServerSyncProvider;
			}

			// Kept outside the try so it can be wrapped in the proxy once discovery succeeds.
			DraraNia.FTDbServerSyncProviderService.FTDbServerSyncProviderService dbServerSyncProviderService = null;

			try
			{
				// Hook up to the web service.
				dbServerSyncProviderService = new DraraNia.FTDbServerSyncProviderService.FTDbServerSyncProviderService();
				// Unlike the subscription provider, the URL is always assigned here because the
				// empty case has already returned.
				dbServerSyncProviderService.Url = subscriptionItem.WebServiceUrl;

				// Same authentication setup as the subscription provider, driven by the item's
				// WebServiceAuthentication value.
				if (subscriptionItem.WebServiceAuthentication == JaldaRel.Subscriptions.FTAuthenticationMode.Windows)
				{
					dbServerSyncProviderService.UseDefaultCredentials = true;
				}
				else if (subscriptionItem.WebServiceAuthentication == JaldaRel.Subscriptions.FTAuthenticationMode.Forms)
				{
					dbServerSyncProviderService.AllowAutoRedirect = true;
					dbServerSyncProviderService.CookieContainer = new System.Net.CookieContainer();
					dbServerSyncProviderService.UseDefaultCredentials = false;
					dbServerSyncProviderService.PreAuthenticate = true;
				}

				dbServerSyncProviderService.Discover();
			}
			catch (System.Exception e)
			{
				// The error and Failed state are stored on syncAgent so the outcome of the session
				// reflects the connection failure even though no provider is returned.
				syncAgent.FTException = new JaldaRel.Exceptions.FTException(DraraNia.Properties.Resources.msgCannotConnectServer, e);
				syncAgent.FTSyncState = JaldaRel.Client.Synchronization.FTSyncState.Failed;

				// Scheduled runs stay silent after the first synchronization, so background
				// retries do not pop a balloon every time; manual runs and the first run always
				// report it.
				if ((syncOption != JaldaRel.Client.Synchronization.FTSyncOption.Scheduled) || this.firstSynchronization)
				{
					ShowBalloonError(DraraNia.Properties.Resources.txtBalloonTitleSyncFailed, string.Format(DraraNia.Properties.Resources.txtBalloonBodySyncFailed, subscriptionItem.FolderName), DraraNia.Properties.Resources.msgCannotConnectServer);
				}
				// Callers must treat null as "cannot synchronize this item".
				return null;
			}

			FTDbServerSyncProviderProxy dbServerSyncProviderProxy = new FTDbServerSyncProviderProxy(dbServerSyncProviderService, subscriptionItem, syncOption);
			// The item's batch size is copied to the proxy, as the progress handler multiplies
			// batch numbers by a provider's BatchSize.
			dbServerSyncProviderProxy.BatchSize = subscriptionItem.BatchSize;

			// Hook up the events for diagnostic purposes.
			dbServerSyncProviderProxy.ChangesApplied += new EventHandler<Microsoft.Synchronization.Data.ChangesAppliedEventArgs>(this.RemoteProvider_ChangesApplied);
			dbServerSyncProviderProxy.SyncProgress += new EventHandler<Microsoft.Synchronization.Data.SyncProgressEventArgs>(this.RemoteProvider_SyncProgress);
			return dbServerSyncProviderProxy;
		}

		/// <summary>
		/// Creates a client license provider.
		/// </summary>
		/// <param name="subscription"></param>
		/// <param name="folderName"></param>
		/// <returns></returns>
		private JaldaRel.Client.Licensing.IFTClientLicenseProvider CreateClientLicenseProvider(JaldaRel.Subscriptions.FTSubscription subscription, string folderName, JaldaRel.Client.Synchronization.FTSyncOption syncOption)
		{
			// A null subscription still yields a local license provider, so callers always get a
			// non-null provider in this case.
			if (subscription == null)
			{
				JaldaRel.Client.Licensing.IFTClientLicenseProvider clientLicenseProvider = new JaldaRel.Client.Licensing.FTClientLicenseProvider(null, false);
				return clientLicenseProvider;
			}
			else if (String.IsNullOrEmpty(subscription.AdminWebServiceUrl))
			{
				// Without an admin web service URL the license is handled locally for the given
				// subscription.
				JaldaRel.Client.Licensing.IFTClientLicenseProvider clientLicenseProvider = new JaldaRel.Client.Licensing.FTClientLicenseProvider(subscription, false);
				return clientLicenseProvider;
			}

			DraraNia.FTClientLicenseProviderService.FTClientLicenseProviderService clientLicenseProviderService = null;

			try
			{
				// Hook up to the web service.
				clientLicenseProviderService = new DraraNia.FTClientLicenseProviderService.FTClientLicenseProviderService();
				if (!String.IsNullOrEmpty(subscription.AdminWebServiceUrl))
				{
					clientLicenseProviderService.Url = subscription.AdminWebServiceUrl;
				}
				// The license service always uses the current Windows credentials, regardless of
				// the subscription's authentication mode.
				clientLicenseProviderService.UseDefaultCredentials = true;
				// Discover contacts the admin service so connection errors surface here and are
				// handled below.
				clientLicenseProviderService.Discover();
			}
			catch (System.Exception e)
			{
				// Failure handling mirrors the server sync provider: error and Failed state on
				// syncAgent, balloon for manual or first runs, null result.
				syncAgent.FTException = new JaldaRel.Exceptions.FTException(DraraNia.Properties.Resources.msgCannotConnectServer, e);
				syncAgent.FTSyncState = JaldaRel.Client.Synchronization.FTSyncState.Failed;

				if ((syncOption != JaldaRel.Client.Synchronization.FTSyncOption.Scheduled) || this.firstSynchronization)
				{
					ShowBalloonError(DraraNia.Properties.Resources.txtBalloonTitleSyncFailed, string.Format(DraraNia.Properties.Resources.txtBalloonBodySyncFailed, folderName), DraraNia.Properties.Resources.msgCannotConnectServer);
				}
				return null;
			}

			// The service proxy is returned only after a successful discovery.
			JaldaRel.Client.Licensing.IFTClientLicenseProvider clientLicenseProviderProxy = new FTClientLicenseProviderProxy(clientLicenseProviderService, subscription);
			return clientLicenseProviderProxy;
		}

		/// <summary>
		/// Show the configuration dialog and reload the list view.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void mnuAddSubscriptions_Click(object sender, EventArgs e)
		{
			// Repaints the form so the closed menu disappears before the possibly long
			// configuration flow starts.
			this.Refresh();

			// Reload the list view
			this.UpdateConfiguration(null);
		}
		
		/// <summary>
		/// Updates the configuration
		/// </summary>
		/// <param name="filePath"></param>
		private void UpdateConfiguration(string filePath)
		{
			// A deferred action already waits to run, so a second configuration change is refused
			// rather than queued.
			if (this.pendingAction != null)
			{
				MessageBox.Show(Properties.Resources.msgCannotPerformAction);
				return;
			}

			// First, notity the user about the configuration is chaged.
			if (syncAgent != null && syncAgent.IsBusy &&
				MessageBox.Show(DraraNia.Properties.Resources.msgChangingConfiguration, this.Text,
				System.Windows.Forms.MessageBoxButtons.YesNo,
				System.Windows.Forms.MessageBoxIcon.Question,
				System.Windows.Forms.MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.No)
			{
				// Declining the prompt leaves the running synchronization untouched.
				return;
			}
			
			// Prevent syncAgent_RunWorkerCompleted() start synchronization
			this.canStartSynchronization = false;

			// Stop any synchronization
			if (this.StopSynchronization())
			{
				// If the synchrozation is stopped, show 
				ShowUpdateConfigurationDialog(filePath);

				// Allow syncAgent_RunWorkerCompleted() start synchronization.
				this.canStartSynchronization = true;
			}
			else
			{
				// A pending action that appeared while stopping means another deferred change now
				// owns the next run, so this request only restores the start flag.
				if (this.pendingAction != null)
				{
					// Configuration is changed. Cannot start synchronization.
					MessageBox.Show(Properties.Resources.msgCannotPerformAction);
					this.canStartSynchronization = true;
				}
				else
				{
					// Data is broken. Cannot start synchronization.
					MessageBox.Show(Properties.Resources.msgCannotPerformAction);
					// When the agent has gone idle the dialog can still be shown now; if it is
					// still busy the dialog is deferred and its file path is kept as the argument.
					if (this.syncAgent != null && !this.syncAgent.IsBusy)
					{
						// Continue to show the configuration dialog
						ShowUpdateConfigurationDialog(filePath);

						// Allow syncAgent_RunWorkerCompleted() start synchronization.
						this.canStartSynchronization = true;
					}
					else
					{
						// Perform action later
						this.pendingAction = this.ShowUpdateConfigurationDialog;
						// Stored as object because PendingAction takes an object argument.
						this.pendingActionArgs = filePath;
					}
				}
			}
		}

		/// <summary>
		/// Updates the configuration
		/// </summary>
		/// <param name="filePath"></param>
		public void UpdateConfigurationDiffInstance(string filePath)
		{
			// Called from outside the UI thread (for example when another instance passes a file),
			// so it marshals itself onto the UI thread first.
			if (this.InvokeRequired)
			{
				this.Invoke(new UpdConfigDiffInstDelegate(this.UpdateConfigurationDiffInstance), filePath);
				return;
			}

			try
			{
				// Brings the form forward before any message box or dialog appears, and any
				// exception is logged rather than passed back to the caller.
				this.ActivateForm();
				this.UpdateConfiguration(filePath);
			}
			catch (System.Exception ex)
			{
				JaldaRel.Log.FTLog.Error(ex.Message, this.Name, "UpdateConfigurationDiffInstance()");
			}
		}

		/// <summary>
		/// Shows the configuration dialog
		/// </summary>
		/// <param name="filePath"></param>
		private void ShowUpdateConfigurationDialog(object filePath)
		{
			// Marshals through PendingAction, which is why the path arrives as object.
			if (this.InvokeRequired)
			{
				this.Invoke(new PendingAction(this.ShowUpdateConfigurationDialog), filePath);
				return;
			}
			
			// Cancel is the starting value so that skipping every dialog leads to no reload below.
			System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.Cancel;
			// An empty path means the user chose the menu item, so the no-configuration dialog
			// asks for a configuration location; a non-empty path is a file to be processed first.
			if (String.IsNullOrEmpty((string)filePath))
			{
				string privacyPath;
				using (FormNoConfig formNoConfig = new FormNoConfig())
				{
					result = formNoConfig.ShowDialog(this);
					privacyPath = formNoConfig.ConfigPath;
				}

				// The privacy folders dialog opens only when a path was returned and the first
				// dialog was not cancelled; result holds whichever dialog ran last.
				if (privacyPath != String.Empty && result != System.Windows.Forms.DialogResult.Cancel)
				{
					// Subscriptions are read from the Subscriptions folder under the chosen path.
					JaldaRel.Subscriptions.FTSubscriptions subscriptions = LoadSubscriptions(System.IO.Path.Combine(privacyPath, "Subscriptions"));

					// Show the privacy folders dialog
					using (FormPrivacyFolders formPrivacyFolders = new FormPrivacyFolders(privacyPath, subscriptions))
					{
						result = formPrivacyFolders.ShowDialog();
						if (result == System.Windows.Forms.DialogResult.No)
						{
							// No privacy folders is selected.
							MessageBox.Show(Properties.Resources.msgNoFileURL);
						}
					}
				}
			}
			else
			{
				// The file is processed into a configuration folder whose Subscriptions subfolder
				// is then loaded.
				ClassFileOperations fileOperations = new ClassFileOperations();

				// It is called from diffinstance.
				string extractedConfigPath = String.Empty;
				if ((string)filePath != String.Empty)
					extractedConfigPath = fileOperations.ProcessConfigFile((string)filePath);

				JaldaRel.Subscriptions.FTSubscriptions subscriptions = LoadSubscriptions(System.IO.Path.Combine(extractedConfigPath, "Subscriptions"));

				// Show the privacy folders dialog
				using (FormPrivacyFolders formPrivacyFolders = new FormPrivacyFolders(extractedConfigPath, subscriptions))
				{
					result = formPrivacyFolders.ShowDialog();
				}
			}

			// If dialog return OK.
			if (result == System.Windows.Forms.DialogResult.OK)
			{
				// Marking the next run as the first makes scheduled connection failures show a
				// balloon again for the new configuration.
				this.firstSynchronization = true;

				// Reload the subscriptions
				this.subscriptions = LoadSubscriptions(null);

				// Check user agreements
				CheckUserAgreements();

				// Reload the list view
				FillFolderList();
			}

			// Allow syncAgent_RunWorkerCompleted() start synchronization.
			this.canStartSynchronization = true;
		}

		/// <summary>
		/// Restore the window if the user clicks tray icon.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void trayIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
            // Only a left click restores the window; other buttons are left to the tray icon's
            // menu.
            if (e.Button == MouseButtons.Left)
				this.ActivateForm();
		}

		/// <summary>
		/// Shows a form to activate client license
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void mnuActivate_Click(object sender, System.EventArgs e)
		{
			// Repaints before the modal activation dialog opens.
			this.Refresh();
			using (JaldaRel.InternetService.FormActivate frm = new JaldaRel.InternetService.FormActivate()) 
			{
				frm.ShowDialog(this);
			}
		}

		/// <summary>
		/// Sets the start-with-Windows check mark from the Run entries: a value matches when it
		/// equals the quoted executable path followed by /AutoStart, compared in lowercase, so a
		/// stored "\"C:\\App.exe\" /AutoStart" matches a running "c:\\app.exe".
		/// </summary>
		private void SetAutoRun()
		{
			try
			{
				// The user key is opened writable and the machine key read-only; either may be
				// null if it cannot be opened.
				using (Microsoft.Win32.RegistryKey hkcuAutoRun = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(autoRunRegistryPath, true))
				using (Microsoft.Win32.RegistryKey hklmAutoRun = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(autoRunRegistryPath))
				{
					string path = string.Empty;
					string appFile = string.Format("\"{0}\" {1}", Application.ExecutablePath, "/AutoStart").ToLower();
					string appName = Application.ProductName;
					if (hkcuAutoRun != null || hklmAutoRun != null)
					{
						if (hkcuAutoRun != null)
						{
							// A missing value reads as "?", which never matches the expected
							// command.
							path = hkcuAutoRun.GetValue(appName, "?") as string;
							if (!path.ToLower().Equals(appFile))
							{
								// The machine-wide entry is consulted only when the user entry
								// does not match.
								if (hklmAutoRun != null)
								{
									path = hklmAutoRun.GetValue(appName, "?") as string;
									if (!path.ToLower().Equals(appFile)) 
									{
										mnuStartWithWindows.Checked = false;
									}
									else
									{
										mnuStartWithWindows.Checked = true;
									}
								}
							} 
							else
							{
								mnuStartWithWindows.Checked = true;
							}
						}
					}
					else
					{
						// Neither key could be opened, so the option is shown as off and the
						// condition is logged.
						mnuStartWithWindows.Checked = false;
						JaldaRel.Log.FTLog.Error(DraraNia.Properties.Resources.msgUnableOpenRegistry);
					}
				}
			}
			catch (System.Exception ex)
			{
				// Any registry error, including access denied, is logged and leaves the check mark
				// as it was.
				JaldaRel.Log.FTLog.Error(ex.Message);
			}
		}

		/// <summary>
		/// Toggles the start-with-Windows option by adding or removing the application's Run value
		/// for the current user, using the menu's check mark as the current state.
		/// </summary>
		private void mnuStartWithWindows_Click(object sender, System.EventArgs e)
		{
			this.Refresh();

			try
			{
				// Registry value name
				string autoRunValueName = Application.ProductName;

				// Registry run path
				using (Microsoft.Win32.RegistryKey globAutoRun = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(autoRunRegistryPath))
				using (Microsoft.Win32.RegistryKey locAutoRun = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(autoRunRegistryPath))
				{
					if (mnuStartWithWindows.Checked)
					{
						// DeleteValue with false does not throw when the value is absent, so
						// unchecking works even if no entry exists.
						locAutoRun.DeleteValue(autoRunValueName, false);
						globAutoRun.DeleteValue(autoRunValueName, false);
						mnuStartWithWindows.Checked = false;
					}
					else
					{
						// Local registry path value 
						string autoRunCommand = string.Format("\"{0}\" {1}", Application.ExecutablePath.ToLower(), "/AutoStart");

						// will add the application to local registry
						globAutoRun.SetValue(autoRunValueName, autoRunCommand);

						mnuStartWithWindows.Checked = true;
					}
				}
			}
			catch (System.Exception ex)
			{
				// Errors such as access denied are logged and the check mark keeps its previous
				// state.
				JaldaRel.Log.FTLog.Error(ex.Message);
			}
		}

		/// <summary>
		/// Asks for new credentials for the focused folder; the user name is always stored on the
		/// subscription item, and the encrypted credentials file is written only when Remember me
		/// is ticked.
		/// </summary>
		private void reLoginToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.Refresh();

			try
			{
				this.Refresh();
				// Nothing happens without a focused folder item of the expected list view type.
				if (folderList.FocusedItem == null)
				{
					return;
				}

				JaldaRel.Client.Controls.FTListViewItem item = folderList.FocusedItem as JaldaRel.Client.Controls.FTListViewItem;
				if (item == null)
				{
					return;
				}

				JaldaRel.Subscriptions.FTSubscriptionItem subscriptionItem = item.ItemDataEx as JaldaRel.Subscriptions.FTSubscriptionItem;
				string username = null;
				string password = null;
				if (subscriptionItem != null)
				{
					// The file name is derived from the item name with spaces and colons removed,
					// so an item named "My Folder: A" uses UserCredentials_MyFolderA.data.
					string credentialsFile = string.Format("UserCredentials_{0}.data", subscriptionItem.Name);
					credentialsFile = credentialsFile.Replace(" ", string.Empty).Replace(":", string.Empty);

					string subscriptionPassAuthFile = JaldaRel.Configuration.FTSettings.GetSubscriptionsPath(credentialsFile);

					using (Login login = new Login())
					{
						login.UserName = subscriptionItem.UserName;
						// Remember me starts unticked every time, so the user must opt in to
						// saving the password.
						login.RememberMe = false;
						login.Subscription = "Subscription: " + subscriptionItem.Subscription.Description;
						login.StartPosition = FormStartPosition.CenterParent;

						DialogResult result = login.ShowDialog(this);
						if (result == DialogResult.Cancel)
						{
							return;
						}

						username = login.UserName.Trim();
						password = login.Password.Trim();
						string domain = login.Domain.Trim();
						if (!String.IsNullOrEmpty(domain))
						{
							username = domain + "\\" + username;
						}

						subscriptionItem.UserName = username;

						if (login.RememberMe)
						{
							using (JaldaRel.Server.Authentication.FTAuthentication jaldaRelAuth = new JaldaRel.Server.Authentication.FTAuthentication())
							{
								JaldaRel.Server.Authentication.FTCredentials credentials = new JaldaRel.Server.Authentication.FTCredentials(subscriptionPassAuthFile);
								credentials.UserName = username;
								credentials.Password = password;

								// Writes the encrypted credentials to the file given to the
								// FTCredentials constructor.
								jaldaRelAuth.Encrypt(credentials);
								credentials = null;
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				// Errors are logged only; the user gets no message.
				JaldaRel.Log.FTLog.Error(ex.Message);
			}
		}

		/// <summary>
		/// Sets the reLogin sub items
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// </summary>
		private void mnuReLogin_DropDownOpening(object sender, EventArgs e)
		{
			// Rebuilt on every opening so the submenu lists exactly the current folder groups.
			System.Windows.Forms.ToolStripMenuItem reLoginMenuItem = sender as ToolStripMenuItem;
			reLoginMenuItem.DropDownItems.Clear();

			foreach (ListViewGroup group in folderList.Groups)
			{
				ToolStripMenuItem item = new ToolStripMenuItem(group.Header, null, new System.EventHandler(this.mnuReLogin_Click));
				// The group's Tag is carried on the menu item so the click handler can read it as
				// the subscription.
				item.Tag = group.Tag;
				reLoginMenuItem.DropDownItems.Add(item);
			}
		}

		/// <summary>
		/// Opens a dialog to login again
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void mnuReLogin_Click(object sender, EventArgs e)
		{
			// Re-login for a whole subscription: the new user name is set on the subscription, and
			// when remembered the credentials are written once per sub item.
			this.Refresh();
			
			try
			{
				System.Windows.Forms.ToolStripMenuItem item = sender as ToolStripMenuItem;
				// The Tag comes from the group set in mnuReLogin_DropDownOpening; any other Tag
				// type leaves subscription null and the method does nothing.
				JaldaRel.Subscriptions.FTSubscription subscription = item.Tag as JaldaRel.Subscriptions.FTSubscription;
				string username = null;
				string password = null;
				if (subscription != null)
				{
					string credentialsFile = string.Format("UserCredentials_{0}.data", subscription.Name);
					credentialsFile = credentialsFile.Replace(" ", string.Empty).Replace(":", string.Empty);

					string subscriptionPassAuthFile = JaldaRel.Configuration.FTSettings.GetSubscriptionsPath(credentialsFile);

					using (Login login = new Login())
					{
						login.UserName = subscription.UserName;
						login.RememberMe = false;
						login.Subscription = "Subscription: " + subscription.Description;
						login.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

						DialogResult result = login.ShowDialog(this);
						if (result == System.Windows.Forms.DialogResult.Cancel)
						{
							return;
						}
						username = login.UserName.Trim();
						password = login.Password.Trim();
						string domain = login.Domain.Trim();
						if (!String.IsNullOrEmpty(domain))
						{
							username = domain + "\\" + username;
						}

						subscription.UserName = username;

						if (login.RememberMe)
						// The synchronization reads the credentials of each folder of the group under the folder's name.
						foreach (JaldaRel.Subscriptions.FTSubscriptionItem subscriptionItem in subscription.SubItems)
						{
							// Each file name uses the same sanitizing as the single-folder
							// re-login, so both menus write to the same files.
							subscriptionPassAuthFile = JaldaRel.Configuration.FTSettings.GetSubscriptionsPath(string.Format("UserCredentials_{0}.data", subscriptionItem.Name).Replace(" ", string.Empty).Replace(":", string.Empty));
							using (JaldaRel.Server.Authentication.FTAuthentication jaldaRelAuth = new JaldaRel.Server.Authentication.FTAuthentication())
							{
								JaldaRel.Server.Authentication.FTCredentials credentials = new JaldaRel.Server.Authentication.FTCredentials(subscriptionPassAuthFile);
								credentials.UserName = username;
								credentials.Password = password;

								jaldaRelAuth.Encrypt(credentials);
								credentials = null;
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				// Errors are logged only; no message is shown.
				JaldaRel.Log.FTLog.Error(ex.Message);
			}
		}

		/// <summary>
		/// It is to show error when invoke the corresponding subscription webservices.
		/// </summary>
		/// <param name="balloonTitle"></param>
		/// <param name="balloonBody"></param>
		/// <param name="balloonDescription"></param>
		private void ShowBalloonError(string balloonTitle, string balloonBody, string balloonDescription)
		{
			// Errors while showing the balloon are logged so a failed notification does not
			// disturb the synchronization path that called it.
			try
			{

				// The detailed text is kept for trayIcon_BalloonTipClicked, since the balloon
				// itself shows only the title and body.
				this.balloonDescription = balloonDescription;
				this.trayIcon.BalloonTipIcon = ToolTipIcon.Warning;
				this.trayIcon.BalloonTipTitle = balloonTitle;
				this.trayIcon.BalloonTipText = balloonBody;
				// Requests a 10000 millisecond display time.
				this.trayIcon.ShowBalloonTip(10000);
			}
			catch (System.Exception ex)
			{
				JaldaRel.Log.FTLog.Error(ex.Message);
			}
		}

		/// <summary>
		/// Show error message if user clicksn on balloon tip.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void trayIcon_BalloonTipClicked(object sender, EventArgs e)
		{
			// The stored description is not cleared, so a later click shows the most recent error
			// detail.
			string description;
			if (!string.IsNullOrEmpty(this.balloonDescription))
			{
				description = this.balloonDescription;
			}
			else
			{
				// Falls back to a generic message when no detail was recorded.
				description = Properties.Resources.msgUnknownError;
			}

			MessageBox.Show(this,
				description,
				string.Format("DraraNia – {0}",
				Properties.Resources.msgHeaderError),
				System.Windows.Forms.MessageBoxButtons.OK,
				System.Windows.Forms.MessageBoxIcon.Information);
		}

		/// <summary>
		/// Takes object so ShowUpdateConfigurationDialog can be stored in pendingAction together
		/// with its file path argument.
		/// </summary>
		private delegate void PendingAction(object args);
		private delegate void SaveListViewColumnSettingsDelegate();
		private delegate void ActivateFormDelegate();
		private delegate void ActivateProductDelegate();
		/// <summary>
		/// Used by UpdateConfigurationDiffInstance to re-invoke itself on the UI thread with the
		/// file path.
		/// </summary>
		private delegate void UpdConfigDiffInstDelegate(string filePath);
		#endregion
	}
}
