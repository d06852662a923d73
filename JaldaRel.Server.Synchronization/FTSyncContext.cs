/*
 * Extends the Sync Framework SyncContext with a settable row count, and can be built from an
 * existing context by taking over its values.
 */
namespace JaldaRel.Server.Synchronization
{
    using System.Data;
    using JaldaRel.Configuration;
    using JaldaRel.Exceptions;
    using JaldaRel.Subscriptions;
    using Microsoft.Synchronization;
    using Microsoft.Synchronization.Data;
    using Microsoft.Synchronization.Data.Server;

    public class FTSyncContext : SyncContext
    {
        private int rowCount;

        public int RowCount
        {
            get { return this.rowCount; }
            set { this.rowCount = value; }
        }

        public FTSyncContext()
            : base() { }

        /// <summary>
        /// Assigns the source's batch count, data set, group progress, max and new anchors, and
        /// originator id. RowCount is not taken from the source and starts at zero. A null source
        /// throws.
        /// </summary>
        public FTSyncContext(SyncContext syncContext)
        {
            this.BatchCount = syncContext.BatchCount;
            this.DataSet = syncContext.DataSet;
            this.GroupProgress = syncContext.GroupProgress;
            this.MaxAnchor = syncContext.MaxAnchor;
            this.NewAnchor = syncContext.NewAnchor;
            this.OriginatorId = syncContext.OriginatorId;
        }
    }
}
