/*
 * Names three change-processing phases, one each for deletes, inserts and updates.
 */
namespace JaldaRel.Client.Synchronization
{
    public enum FTChangeTrackingStage
    {
        ProcessingDeletes,
        ProcessingInserts,
        ProcessingUpdates,
    }
}
