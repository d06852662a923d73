/*
 * Running, Cancelling and Stopping are interim states; completion turns them into Succeeded,
 * Cancelled and Stopped.
 */
namespace JaldaRel.Client.Synchronization
{
    public enum FTSyncState
    {
        No,
        Cancelling,
        Cancelled,
        Failed,
        Running,
        Stopping,
        Stopped,
        Succeeded,
    }
}
