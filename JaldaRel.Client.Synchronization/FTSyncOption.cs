/*
 * Lists the ways a run can be requested; only Scheduled is handled specially.
 */
namespace JaldaRel.Client.Synchronization
{
    public enum FTSyncOption
    {
        AllFolders,
        FolderGroup,
        SingleFolder,
        Scheduled,
        User,
    }
}
