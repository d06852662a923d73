// Stand-in for Sync Services for ADO.NET (Microsoft.Synchronization.Data): configuration, session, metadata,
// progress and the provider base classes, written from their callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Synchronization;

namespace Microsoft.Synchronization.Data
{
  public enum TableCreationOption
  {
    CreateNewTableOrFail,
    DropExistingOrCreateNewTable,
    TruncateExistingOrCreateNewTable,
    UploadExistingOrCreateNewTable,
    UseExistingTableOrFail
  }

  public enum ConflictType
  {
    Unknown,
    ClientInsertServerInsert,
    ClientUpdateServerUpdate,
    ClientUpdateServerDelete,
    ClientDeleteServerUpdate,
    ErrorsOccurred
  }

  public class SyncParameter
  {
    public SyncParameter(string name, object value) { Name = name; Value = value; }
    public string Name { get; set; }
    public object Value { get; set; }
  }

  public sealed class SyncParameterCollection : Collection<SyncParameter>
  {
    public void Add(string name, object value) { Add(new SyncParameter(name, value)); }
    public bool Contains(string name) { return this[name] != null; }
    public SyncParameter this[string name]
    {
      get
      {
        foreach (SyncParameter parameter in this)
          if (string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase)) return parameter;
        return null;
      }
    }
  }

  public class SyncGroup
  {
    public SyncGroup(string groupName) { GroupName = groupName; }
    public string GroupName { get; set; }
  }

  public class SyncTable
  {
    public SyncTable(string tableName) { TableName = tableName; }
    public string TableName { get; set; }
    public SyncDirection SyncDirection { get; set; }
    public SyncGroup SyncGroup { get; set; }
    public TableCreationOption CreationOption { get; set; }
  }

  public class SyncTableCollection : Collection<SyncTable> { }

  public class SyncConfiguration
  {
    public SyncParameterCollection SyncParameters { get; } = new SyncParameterCollection();
    public SyncTableCollection SyncTables { get; } = new SyncTableCollection();
  }

  /// <summary>
  /// Only the two change totals are kept here; the library's SyncStatistics also reports applied
  /// and failed counts for each direction and the start and completion times of the session.
  /// </summary>
  public class SyncStatistics
  {
    public int TotalChangesUploaded { get; set; }
    public int TotalChangesDownloaded { get; set; }
  }

  public class SyncSession
  {
    public Guid ClientId { get; set; }
    public int OriginatorId { get; set; }
    public SyncParameterCollection SyncParameters { get; set; } = new SyncParameterCollection();
  }

  /// <summary>An anchor travels as bytes; here the bytes are the binary-serialised anchor value.</summary>
  [Serializable]
  public class SyncAnchor
  {
    public byte[] Anchor { get; set; }

    internal static SyncAnchor FromValue(object value)
    {
      if (value == null || value is DBNull) return null;
      using (MemoryStream stream = new MemoryStream())
      {
        new BinaryFormatter().Serialize(stream, value);
        return new SyncAnchor { Anchor = stream.ToArray() };
      }
    }

    internal static object ToValue(SyncAnchor anchor)
    {
      if (anchor == null || anchor.Anchor == null || anchor.Anchor.Length == 0) return null;
      using (MemoryStream stream = new MemoryStream(anchor.Anchor))
        return new BinaryFormatter().Deserialize(stream);
    }
  }

  public class SyncTableMetadata
  {
    public string TableName { get; set; }
    public SyncDirection SyncDirection { get; set; }
    public SyncAnchor LastReceivedAnchor { get; set; }
    public SyncAnchor LastSentAnchor { get; set; }
  }

  public class SyncGroupMetadata
  {
    public string GroupName { get; set; }
    /// <summary>Batch count the remote provider gave for this session; 0 before the first batch.</summary>
    public int BatchCount { get; set; }
    public SyncAnchor MaxAnchor { get; set; }
    public SyncAnchor NewAnchor { get; set; }
    public Collection<SyncTableMetadata> TablesMetadata { get; } = new Collection<SyncTableMetadata>();
  }

  public class SyncConflict
  {
    public ConflictType ConflictType { get; set; }
    public SyncStage SyncStage { get; set; }
    public string ErrorMessage { get; set; }
    public DataTable ClientChange { get; set; }
    public DataTable ServerChange { get; set; }
  }

  public class SyncTableProgress
  {
    public string TableName { get; set; }
    public int Inserts { get; set; }
    public int Updates { get; set; }
    public int Deletes { get; set; }
    public int ChangesApplied { get; set; }
    public int ChangesFailed { get; set; }
    public int RowIndex { get; set; }
    public int TotalChanges { get { return Inserts + Updates + Deletes; } }
    public Collection<SyncConflict> Conflicts { get; } = new Collection<SyncConflict>();
  }

  public class SyncGroupProgress
  {
    public string GroupName { get; set; }
    public Collection<SyncTableProgress> TablesProgress { get; } = new Collection<SyncTableProgress>();
    public int TotalInserts { get { int n = 0; foreach (SyncTableProgress t in TablesProgress) n += t.Inserts; return n; } }
    public int TotalUpdates { get { int n = 0; foreach (SyncTableProgress t in TablesProgress) n += t.Updates; return n; } }
    public int TotalDeletes { get { int n = 0; foreach (SyncTableProgress t in TablesProgress) n += t.Deletes; return n; } }
    public int TotalChanges { get { return TotalInserts + TotalUpdates + TotalDeletes; } }
  }

  public class SyncContext
  {
    public int BatchCount { get; set; }
    public DataSet DataSet { get; set; }
    public SyncGroupProgress GroupProgress { get; set; }
    public SyncAnchor MaxAnchor { get; set; }
    public SyncAnchor NewAnchor { get; set; }
    public int OriginatorId { get; set; }
  }

  public class SyncServerInfo
  {
    public Collection<string> TableNames { get; } = new Collection<string>();
  }

  public class ChangesAppliedEventArgs : EventArgs
  {
    public ChangesAppliedEventArgs(SyncGroupMetadata groupMetadata, SyncSession session, SyncContext context, IDbConnection connection, IDbTransaction transaction)
    {
      GroupMetadata = groupMetadata; Session = session; Context = context; Connection = connection; Transaction = transaction;
    }
    public SyncGroupMetadata GroupMetadata { get; private set; }
    public SyncSession Session { get; private set; }
    public SyncContext Context { get; private set; }
    public IDbConnection Connection { get; private set; }
    public IDbTransaction Transaction { get; private set; }
  }

  public class SyncProgressEventArgs : EventArgs
  {
    public SyncProgressEventArgs(SyncTableMetadata tableMetadata, SyncTableProgress tableProgress, SyncGroupMetadata groupMetadata, SyncGroupProgress groupProgress, SyncStage stage)
    {
      TableMetadata = tableMetadata; TableProgress = tableProgress; GroupMetadata = groupMetadata; GroupProgress = groupProgress; SyncStage = stage;
    }
    public SyncTableMetadata TableMetadata { get; private set; }
    public SyncTableProgress TableProgress { get; private set; }
    public SyncGroupMetadata GroupMetadata { get; private set; }
    public SyncGroupProgress GroupProgress { get; private set; }
    public SyncStage SyncStage { get; private set; }
  }

  public abstract class ServerSyncProvider : SyncProvider
  {
    public abstract SyncContext ApplyChanges(SyncGroupMetadata groupMetadata, DataSet dataSet, SyncSession syncSession);
    public abstract SyncContext GetChanges(SyncGroupMetadata groupMetadata, SyncSession syncSession);
    public abstract SyncSchema GetSchema(Collection<string> tableNames, SyncSession syncSession);
    public abstract SyncServerInfo GetServerInfo(SyncSession syncSession);
  }

  /// <summary>
  /// The client side of a session. The agent asks it for the anchors it keeps per table, for its changes
  /// since the last sent anchor (GetChanges), hands it the server changes (ApplyChanges) and has it create
  /// tables (CreateSchema, which applies the table's CreationOption) inside Begin/EndTransaction.
  /// </summary>
  public abstract class ClientSyncProvider : SyncProvider
  {
    public abstract Guid ClientId { get; set; }
    public abstract void BeginTransaction(SyncSession syncSession);
    public abstract void EndTransaction(bool commit, SyncSession syncSession);
    public abstract void CreateSchema(SyncTable syncTable, SyncSchema syncSchema);
    public abstract SyncContext GetChanges(SyncGroupMetadata groupMetadata, SyncSession syncSession);
    public abstract SyncContext ApplyChanges(SyncGroupMetadata groupMetadata, DataSet dataSet, SyncSession syncSession);
    public abstract SyncAnchor GetTableReceivedAnchor(string tableName);
    public abstract SyncAnchor GetTableSentAnchor(string tableName);
    public abstract void SetTableReceivedAnchor(string tableName, SyncAnchor anchor);
    public abstract void SetTableSentAnchor(string tableName, SyncAnchor anchor);

    public event EventHandler<SyncProgressEventArgs> SyncProgress;
    public event EventHandler<ChangesAppliedEventArgs> ChangesApplied;
    protected virtual void OnSyncProgress(SyncProgressEventArgs e) { SyncProgress?.Invoke(this, e); }
    protected virtual void OnChangesApplied(ChangesAppliedEventArgs e) { ChangesApplied?.Invoke(this, e); }
  }

  /// <summary>Hands every call to the methods of the same name on the service object it was given.</summary>
  public class ServerSyncProviderProxy : ServerSyncProvider
  {
    private object serviceProxy;

    public ServerSyncProviderProxy(object serviceProxy) { this.serviceProxy = serviceProxy; }

    private object Call(string name, params object[] args)
    {
      foreach (MethodInfo method in serviceProxy.GetType().GetMethods())
      {
        if (method.Name != name || method.GetParameters().Length != args.Length) continue;
        try { return method.Invoke(serviceProxy, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
      }
      throw new NotSupportedException(serviceProxy.GetType().Name + " has no method " + name + ".");
    }

    public override SyncContext ApplyChanges(SyncGroupMetadata groupMetadata, DataSet dataSet, SyncSession syncSession)
    {
      return (SyncContext)Call("ApplyChanges", groupMetadata, dataSet, syncSession);
    }

    public override SyncContext GetChanges(SyncGroupMetadata groupMetadata, SyncSession syncSession)
    {
      return (SyncContext)Call("GetChanges", groupMetadata, syncSession);
    }

    public override SyncSchema GetSchema(Collection<string> tableNames, SyncSession syncSession)
    {
      return (SyncSchema)Call("GetSchema", tableNames, syncSession);
    }

    public override SyncServerInfo GetServerInfo(SyncSession syncSession)
    {
      return (SyncServerInfo)Call("GetServerInfo", syncSession);
    }

    public override void Dispose()
    {
      (serviceProxy as IDisposable)?.Dispose();
    }
  }
}
