namespace JaldaRel.Interfaces.Synchronization
{
  /// <summary>
  /// Server side of a synchronisation: the in-process provider over the server database or the web-service proxy.
  /// </summary>
  public interface IFTDbServerSyncProvider
  {
    /// <returns>the user id, or null when the user is not authenticated</returns>
    object AuthenticateUser(string password);
    void StopSynchronization();
    /// <summary>Number of changes of the running download session, for the progress bar.</summary>
    int RowCount { get; }
    int BatchSize { get; }
  }
}
