/*
 * Extends the Sync Framework SyncSession with constant names for session values: a sync user id,
 * an originator id, and the lower and upper session anchors.
 */
namespace JaldaRel.Server.Synchronization
{
    using Microsoft.Synchronization;
    using Microsoft.Synchronization.Data;
    using Microsoft.Synchronization.Data.Server;

    public class FTSyncSession : SyncSession
    {
        /// <summary>
        /// Each constant's string value equals its own name.
        /// </summary>
        public const string FT_SyncUserID = "FT_SyncUserID";
        public const string FT_SyncOriginatorID = "FT_SyncOriginatorID";
        public const string FT_SessionLowerAnchor = "FT_SessionLowerAnchor";
        public const string FT_SessionUpperAnchor = "FT_SessionUpperAnchor";

        public FTSyncSession()
            : base() { }
    }
}
