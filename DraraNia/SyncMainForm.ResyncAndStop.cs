/*
 * Restarts synchronization of a whole subscription group or of one folder from scratch. Each path
 * first asks the running sync agent to stop. It then resets the affected local folders through
 * localProvider and starts a new sync limited to that group or folder. StopSynchronization reports
 * whether the agent actually reached the Stopped state, and the resync goes ahead only when it
 * did.
 */
using System.Windows.Forms;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;

using JaldaRel.Client.Controls;
using JaldaRel.Client.Licensing;
using JaldaRel.Client.OutlookItems.CDOConstants;
using JaldaRel.Client.OutlookProvider;
using JaldaRel.Client.Synchronization;
using JaldaRel.Configuration;
using JaldaRel.Exceptions;
using JaldaRel.InternetService;
using JaldaRel.Interfaces.Subscriptions;
using JaldaRel.Interfaces.Synchronization;
using JaldaRel.Subscriptions;
using JaldaRel.Log;
using JaldaRel.Utils.SystemMonitor;
using System.ComponentModel;

namespace DraraNia
{
    public partial class SyncMainForm : Form, IFTIpcClient
    {
        private void ReSynchronizeGroup(FTSubscription subscription)
		{ 
			if (subscription == null)
				return;
			// While a deferred action is queued, this refuses to start another resync.
			if (pendingAction != null)
			{
				MessageBox.Show(DraraNia.Properties.Resources.msgCannotPerformAction);
				return;
			}

			DialogResult result = MessageBox.Show(string.Format(DraraNia.Properties.Resources.msgResyncFolder, subscription.Description), 
				this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

			if (result == DialogResult.No)
				return;

			// This flag is not set back here, so it stays false until LoadSubscriptions sets it
			// again.
			canStartSynchronization = false;

			if (this.StopSynchronization())
			{
				foreach (FTSubscriptionItem subscriptionItem in subscription.SubItems)
					localProvider.ResetFolder(subscriptionItem);

				// FolderGroup is used with folder id 0. StartSynchronization finds the items to
				// mark unsynchronized through SubscriptionName.
				FTSyncParameters parameters = new FTSyncParameters(0, FTSyncOption.FolderGroup);
                parameters.SubscriptionName = subscription.Name;
				StartSynchronization(parameters);
			}
			else
			{
				MessageBox.Show(DraraNia.Properties.Resources.msgCannotPerformAction);
			}
		}

		private void ExecutePendingReSynchonization(object args)
		{
			FTSubscriptionItem subItem = args as FTSubscriptionItem;

			if (subItem == null)
				return;
			
			// A new sync starts only when the reset succeeded; a failed reset starts nothing.
			if (localProvider.ResetFolder(subItem))
			{
				FTSyncParameters syncParams = new FTSyncParameters(subItem.FolderID, FTSyncOption.SingleFolder);
				syncParams.SubscriptionItem = subItem;
				StartSynchronization(syncParams);
			}
		}

		public bool StopSynchronization()
		{
			if (syncAgent != null && syncAgent.IsBusy)
			{
				//stop sync on the remote agent
				if (syncAgent.RemoteProvider != null)
					((IFTDbServerSyncProvider)syncAgent.RemoteProvider).StopSynchronization();

				//stop sync on the local agent
				syncAgent.StopSynchronization();
				// The agent gets one second and pending window messages are pumped, so its state
				// can reach Stopped before it is checked. If it has not stopped by then, false is
				// returned and the callers treat the stop as failed.
				System.Threading.Thread.Sleep(1000);
				Application.DoEvents();

				return syncAgent.FTSyncState == FTSyncState.Stopped;
			}
			else
			{
				// When nothing is running, the buttons are reset to match the loaded subscriptions
				// and the stop counts as successful.
				EnableSyncButton(subscriptions != null && subscriptions.Count > 0);
				btnStop.Enabled = false;
				return true;
			}
		}
    }
}
