// Stand-in for Sync Services for ADO.NET (Microsoft.Synchronization.Data): see README.
namespace Microsoft.Synchronization.Data
{
  public enum SyncDirection
  {
    DownloadOnly,
    UploadOnly,
    Bidirectional,
    Snapshot
  }
}
