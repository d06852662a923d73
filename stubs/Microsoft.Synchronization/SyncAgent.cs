// Stand-in for Sync Services for ADO.NET (Microsoft.Synchronization): the agent that runs a session, written from its callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Synchronization.Data;

namespace Microsoft.Synchronization
{
  public enum SyncStage
  {
    ReadingSchema,
    CreatingSchema,
    ReadingMetadata,
    WritingMetadata,
    UploadingChanges,
    DownloadingChanges,
    GettingInserts,
    GettingUpdates,
    GettingDeletes,
    ApplyingInserts,
    ApplyingUpdates,
    ApplyingDeletes
  }

  public abstract class SyncProvider : IDisposable
  {
    public virtual void Dispose() { }
  }

  public class SyncBatchProgress
  {
    public SyncBatchProgress(object progress, int batchNumber) { Progress = progress; BatchNumber = batchNumber; }
    public object Progress { get; private set; }
    public int BatchNumber { get; private set; }
  }

  public class SessionProgressEventArgs : EventArgs
  {
    public SessionProgressEventArgs(SyncStage syncStage, int percentCompleted, SyncBatchProgress batchProgress)
    {
      SyncStage = syncStage; PercentCompleted = percentCompleted; BatchProgress = batchProgress;
    }
    public SyncStage SyncStage { get; private set; }
    public int PercentCompleted { get; private set; }
    public SyncBatchProgress BatchProgress { get; private set; }
  }

  /// <summary>
  /// These args carry no state, while the library's SessionStateChangedEventArgs reports in
  /// SessionState whether the session is synchronizing or ready.
  /// </summary>
  public class SessionStateChangedEventArgs : EventArgs { }

  /// <summary>
  /// Runs a session: per group of Configuration.SyncTables, creates the local tables the CreationOption asks for,
  /// uploads the local changes to the remote provider, then downloads the remote changes batch by batch.
  /// </summary>
  public class SyncAgent : IDisposable
  {
    public SyncConfiguration Configuration { get; } = new SyncConfiguration();
    public SyncProvider LocalProvider { get; set; }
    public SyncProvider RemoteProvider { get; set; }
    public SyncStatistics SyncStatistics { get; private set; } = new SyncStatistics();

    public event EventHandler<SessionProgressEventArgs> SessionProgress;
    public event EventHandler<SessionStateChangedEventArgs> StateChanged;

    public SyncStatistics Synchronize()
    {
      ClientSyncProvider local = (ClientSyncProvider)LocalProvider;
      ServerSyncProvider remote = (ServerSyncProvider)RemoteProvider;
      SyncStatistics statistics = new SyncStatistics();
      SyncStatistics = statistics;
      StateChanged?.Invoke(this, new SessionStateChangedEventArgs());
      SyncSession session = new SyncSession();
      session.ClientId = local.ClientId;
      session.SyncParameters = Configuration.SyncParameters;

      List<List<SyncTable>> groups = new List<List<SyncTable>>();
      Dictionary<SyncGroup, List<SyncTable>> byGroup = new Dictionary<SyncGroup, List<SyncTable>>();
      foreach (SyncTable table in Configuration.SyncTables)
      {
        List<SyncTable> tables;
        if (table.SyncGroup == null || !byGroup.TryGetValue(table.SyncGroup, out tables))
        {
          tables = new List<SyncTable>();
          groups.Add(tables);
          if (table.SyncGroup != null) byGroup.Add(table.SyncGroup, tables);
        }
        tables.Add(table);
      }

      for (int g = 0; g < groups.Count; g++)
      {
        List<SyncTable> tables = groups[g];
        string groupName = tables[0].SyncGroup != null ? tables[0].SyncGroup.GroupName : tables[0].TableName;
        int percent = g * 100 / groups.Count;

        Collection<string> created = new Collection<string>();
        foreach (SyncTable table in tables)
          if (table.CreationOption != TableCreationOption.UseExistingTableOrFail) created.Add(table.TableName);
        if (created.Count > 0)
        {
          SyncSchema schema = remote.GetSchema(created, session);
          local.BeginTransaction(session);
          bool ok = false;
          try
          {
            foreach (SyncTable table in tables)
              if (created.Contains(table.TableName)) local.CreateSchema(table, schema);
            ok = true;
          }
          finally { local.EndTransaction(ok, session); }
        }

        SyncGroupMetadata upload = Metadata(groupName, tables, local, SyncDirection.UploadOnly);
        if (upload.TablesMetadata.Count > 0)
        {
          SyncContext changes = local.GetChanges(upload, session);
          upload.NewAnchor = changes.NewAnchor;
          SyncContext applied = remote.ApplyChanges(upload, changes.DataSet, session);
          foreach (SyncTableMetadata table in upload.TablesMetadata)
            local.SetTableSentAnchor(table.TableName, changes.NewAnchor);
          statistics.TotalChangesUploaded += Count(applied.GroupProgress);
          OnSessionProgress(SyncStage.UploadingChanges, percent, applied.GroupProgress, 1);
        }

        SyncGroupMetadata download = Metadata(groupName, tables, local, SyncDirection.DownloadOnly);
        if (download.TablesMetadata.Count > 0)
        {
          int batch = 0;
          SyncContext changes;
          do
          {
            changes = remote.GetChanges(download, session);
            batch++;
            download.BatchCount = changes.BatchCount;
            download.MaxAnchor = changes.MaxAnchor;
            download.NewAnchor = changes.NewAnchor;
            OnSessionProgress(SyncStage.DownloadingChanges, percent, changes.GroupProgress, batch);
            local.ApplyChanges(download, changes.DataSet, session);
            foreach (SyncTableMetadata table in download.TablesMetadata)
            {
              local.SetTableReceivedAnchor(table.TableName, changes.NewAnchor);
              table.LastReceivedAnchor = changes.NewAnchor;
            }
            statistics.TotalChangesDownloaded += Count(changes.GroupProgress);
          }
          while (batch < changes.BatchCount);
        }
      }
      StateChanged?.Invoke(this, new SessionStateChangedEventArgs());
      return statistics;
    }

    // The tables of one group that go the given way, with the anchors the local provider keeps.
    private static SyncGroupMetadata Metadata(string groupName, List<SyncTable> tables, ClientSyncProvider local, SyncDirection way)
    {
      SyncGroupMetadata metadata = new SyncGroupMetadata();
      metadata.GroupName = groupName;
      foreach (SyncTable table in tables)
      {
        bool up = table.SyncDirection == SyncDirection.Bidirectional || table.SyncDirection == SyncDirection.UploadOnly;
        bool down = table.SyncDirection != SyncDirection.UploadOnly;
        if (way == SyncDirection.UploadOnly ? !up : !down) continue;
        SyncTableMetadata tableMetadata = new SyncTableMetadata();
        tableMetadata.TableName = table.TableName;
        tableMetadata.SyncDirection = table.SyncDirection;
        tableMetadata.LastSentAnchor = local.GetTableSentAnchor(table.TableName);
        tableMetadata.LastReceivedAnchor = table.SyncDirection == SyncDirection.Snapshot ? null : local.GetTableReceivedAnchor(table.TableName);
        metadata.TablesMetadata.Add(tableMetadata);
      }
      return metadata;
    }

    private static int Count(SyncGroupProgress progress)
    {
      return progress == null ? 0 : progress.TotalChanges;
    }

    private void OnSessionProgress(SyncStage stage, int percent, SyncGroupProgress progress, int batch)
    {
      SessionProgress?.Invoke(this, new SessionProgressEventArgs(stage, percent, new SyncBatchProgress(progress ?? new SyncGroupProgress(), batch)));
    }

    public void Dispose()
    {
      SessionProgress = null;
      StateChanged = null;
    }
  }
}
