/*
 * Describes one synchronization request: its option, plus either an ID or a subscription name.
 */
using JaldaRel.Subscriptions;

namespace JaldaRel.Client.Synchronization
{
    public class FTSyncParameters
    {
        /// <summary>
        /// FTSyncAgent fills this with the item's FolderID, or with 0 when the item is disabled.
        /// </summary>
        public int SubscriptionItemID;
        public string SubscriptionName;
        public FTSyncOption SyncOption;
        /// <summary>
        /// For Scheduled runs, OnDoWork skips the run unless this item is set and enabled.
        /// </summary>
        public FTSubscriptionItem SubscriptionItem;

        public FTSyncParameters(int subscriptionItemID, FTSyncOption syncOption)
        {
            this.SubscriptionItemID = subscriptionItemID;
            this.SyncOption = syncOption;
        }

        public FTSyncParameters(string subscriptionName, FTSyncOption syncOption)
        {
            this.SubscriptionName = subscriptionName;
            this.SyncOption = syncOption;
        }
    }
}
