// Stand-in for Sync Services for ADO.NET (Microsoft.Synchronization.Data.Server): sync adapters and the server
// provider that runs their commands over an ADO.NET connection, written from their callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using Microsoft.Synchronization;

namespace Microsoft.Synchronization.Data.Server
{
  public class SyncColumnMapping
  {
    public SyncColumnMapping(string serverColumn, string clientColumn) { ServerColumn = serverColumn; ClientColumn = clientColumn; }
    public string ServerColumn { get; set; }
    public string ClientColumn { get; set; }
  }

  public class SyncColumnMappingCollection : Collection<SyncColumnMapping>
  {
    public int IndexOfServerColumn(string serverColumn)
    {
      for (int i = 0; i < Count; i++)
        if (string.Equals(this[i].ServerColumn, serverColumn, StringComparison.OrdinalIgnoreCase)) return i;
      return -1;
    }

    public int IndexOfClientColumn(string clientColumn)
    {
      for (int i = 0; i < Count; i++)
        if (string.Equals(this[i].ClientColumn, clientColumn, StringComparison.OrdinalIgnoreCase)) return i;
      return -1;
    }
  }

  /// <summary>The commands that select and apply the changes of one table, with its column mappings.</summary>
  public class SyncAdapter
  {
    public SyncAdapter() { }
    public SyncAdapter(string tableName) { TableName = tableName; }

    public string TableName { get; set; }
    public SyncColumnMappingCollection ColumnMappings { get; } = new SyncColumnMappingCollection();
    public IDbCommand SelectIncrementalInsertsCommand { get; set; }
    public IDbCommand SelectIncrementalUpdatesCommand { get; set; }
    public IDbCommand SelectIncrementalDeletesCommand { get; set; }
    public IDbCommand InsertCommand { get; set; }
    public IDbCommand UpdateCommand { get; set; }
    public IDbCommand DeleteCommand { get; set; }
    public IDbCommand SelectConflictUpdatedRowsCommand { get; set; }
    public IDbCommand SelectConflictDeletedRowsCommand { get; set; }

    /// <returns>the mapped client column, or null when the server column is not mapped</returns>
    public string GetClientColumnFromServerColumn(string serverColumn)
    {
      int index = ColumnMappings.IndexOfServerColumn(serverColumn);
      return index < 0 ? null : ColumnMappings[index].ClientColumn;
    }

    internal string ClientColumn(string serverColumn)
    {
      return GetClientColumnFromServerColumn(serverColumn) ?? serverColumn;
    }

    /// <summary>
    /// Fills the columns and key of the table from the result schema of the incremental select
    /// (or of the whole table when there is none), named as the client sees them.
    /// </summary>
    public void FillSchema(DataTable dataTable, IDbConnection connection)
    {
      IDbCommand command = SelectIncrementalInsertsCommand ?? SelectIncrementalUpdatesCommand;
      if (command == null)
      {
        command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM " + TableName;
      }
      IDbConnection commandConnection = command.Connection ?? connection;
      bool open = commandConnection.State != ConnectionState.Open;
      if (open) commandConnection.Open();
      try
      {
        using (IDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
          dataTable.Load(reader);
      }
      finally
      {
        if (open) commandConnection.Close();
      }
      foreach (DataColumn column in dataTable.Columns)
        column.ColumnName = ClientColumn(column.ColumnName);
    }
  }

  public class SyncAdapterCollection : Collection<SyncAdapter>
  {
    public SyncAdapter this[string tableName]
    {
      get
      {
        foreach (SyncAdapter adapter in this)
          if (string.Equals(adapter.TableName, tableName, StringComparison.OrdinalIgnoreCase)) return adapter;
        return null;
      }
    }
  }

  /// <summary>
  /// Server provider over one ADO.NET connection. Command parameters are bound by name (without the prefix):
  /// from the row being applied (its SourceColumn, or the column of the parameter's name, through the
  /// column mappings), otherwise from the session values sync_client_id, sync_originator_id,
  /// sync_last_received_anchor, sync_new_received_anchor, sync_batch_size, sync_batch_count,
  /// sync_force_write and the session's SyncParameters; other parameters keep their value.
  /// What an apply command returns (its first record, or output parameters) goes back into the applied row.
  /// SelectNewAnchorCommand gives sync_new_received_anchor, sync_max_received_anchor and sync_batch_count as
  /// output parameters or as columns of its first row.
  /// </summary>
  public class DbServerSyncProvider : ServerSyncProvider
  {
    private IDbTransaction transaction;

    public IDbConnection Connection { get; set; }
    public SyncAdapterCollection SyncAdapters { get; } = new SyncAdapterCollection();
    public IDbCommand SelectNewAnchorCommand { get; set; }
    public int BatchSize { get; set; }

    public event EventHandler<SyncProgressEventArgs> SyncProgress;
    public event EventHandler<ChangesAppliedEventArgs> ChangesApplied;

    public override SyncServerInfo GetServerInfo(SyncSession syncSession)
    {
      SyncServerInfo info = new SyncServerInfo();
      foreach (SyncAdapter adapter in SyncAdapters) info.TableNames.Add(adapter.TableName);
      return info;
    }

    public override SyncSchema GetSchema(Collection<string> tableNames, SyncSession syncSession)
    {
      SyncSchema schema = new SyncSchema();
      bool open = Open();
      try
      {
        foreach (string tableName in tableNames)
        {
          SyncAdapter adapter = SyncAdapters[tableName];
          if (adapter == null) throw new ArgumentException("No SyncAdapter for table " + tableName + ".");
          DataTable table = new DataTable(tableName);
          adapter.FillSchema(table, Connection);
          schema.SchemaDataSet.Tables.Add(table);
        }
      }
      finally { Close(open); }
      return schema;
    }

    public override SyncContext GetChanges(SyncGroupMetadata groupMetadata, SyncSession syncSession)
    {
      SyncContext context = NewContext(groupMetadata, syncSession);
      context.DataSet.EnforceConstraints = false;
      context.BatchCount = 1;
      Dictionary<string, object> values = SessionValues(syncSession);
      bool open = Open();
      try
      {
        if (SelectNewAnchorCommand != null)
        {
          values["sync_last_received_anchor"] = groupMetadata.TablesMetadata.Count == 0 ? null : SyncAnchor.ToValue(groupMetadata.TablesMetadata[0].LastReceivedAnchor);
          values["sync_batch_count"] = groupMetadata.BatchCount;
          Dictionary<string, object> result = Read(SelectNewAnchorCommand, values);
          object value;
          if (result.TryGetValue("sync_new_received_anchor", out value)) values["sync_new_received_anchor"] = value;
          context.NewAnchor = SyncAnchor.FromValue(value);
          if (result.TryGetValue("sync_max_received_anchor", out value)) context.MaxAnchor = SyncAnchor.FromValue(value);
          if (result.TryGetValue("sync_batch_count", out value) && !(value is DBNull)) context.BatchCount = Convert.ToInt32(value);
        }
        foreach (SyncTableMetadata tableMetadata in groupMetadata.TablesMetadata)
        {
          SyncAdapter adapter = SyncAdapters[tableMetadata.TableName];
          if (adapter == null) continue;
          values["sync_last_received_anchor"] = SyncAnchor.ToValue(tableMetadata.LastReceivedAnchor);
          DataTable table = new DataTable(tableMetadata.TableName);
          adapter.FillSchema(table, Connection);
          context.DataSet.Tables.Add(table);
          SyncTableProgress progress = NewProgress(context, tableMetadata);
          progress.Inserts = Select(adapter, adapter.SelectIncrementalInsertsCommand, table, values, DataRowState.Added);
          OnSyncProgress(tableMetadata, progress, groupMetadata, context, SyncStage.GettingInserts);
          progress.Updates = Select(adapter, adapter.SelectIncrementalUpdatesCommand, table, values, DataRowState.Modified);
          OnSyncProgress(tableMetadata, progress, groupMetadata, context, SyncStage.GettingUpdates);
          progress.Deletes = Select(adapter, adapter.SelectIncrementalDeletesCommand, table, values, DataRowState.Deleted);
          OnSyncProgress(tableMetadata, progress, groupMetadata, context, SyncStage.GettingDeletes);
        }
      }
      finally { Close(open); }
      return context;
    }

    public override SyncContext ApplyChanges(SyncGroupMetadata groupMetadata, DataSet dataSet, SyncSession syncSession)
    {
      SyncContext context = NewContext(groupMetadata, syncSession);
      context.DataSet = dataSet;
      Dictionary<string, object> values = SessionValues(syncSession);
      bool open = Open();
      try
      {
        transaction = Connection.BeginTransaction(IsolationLevel.ReadCommitted);
        foreach (SyncTableMetadata tableMetadata in groupMetadata.TablesMetadata)
        {
          SyncAdapter adapter = SyncAdapters[tableMetadata.TableName];
          DataTable table = dataSet.Tables[tableMetadata.TableName];
          if (adapter == null || table == null) continue;
          values["sync_last_received_anchor"] = SyncAnchor.ToValue(tableMetadata.LastReceivedAnchor);
          SyncTableProgress progress = NewProgress(context, tableMetadata);
          progress.Deletes = Apply(adapter, adapter.DeleteCommand, table, DataRowState.Deleted, values, progress, SyncStage.ApplyingDeletes);
          OnSyncProgress(tableMetadata, progress, groupMetadata, context, SyncStage.ApplyingDeletes);
          progress.Inserts = Apply(adapter, adapter.InsertCommand, table, DataRowState.Added, values, progress, SyncStage.ApplyingInserts);
          OnSyncProgress(tableMetadata, progress, groupMetadata, context, SyncStage.ApplyingInserts);
          progress.Updates = Apply(adapter, adapter.UpdateCommand, table, DataRowState.Modified, values, progress, SyncStage.ApplyingUpdates);
          OnSyncProgress(tableMetadata, progress, groupMetadata, context, SyncStage.ApplyingUpdates);
        }
        transaction.Commit();
        ChangesApplied?.Invoke(this, new ChangesAppliedEventArgs(groupMetadata, syncSession, context, Connection, transaction));
      }
      catch
      {
        if (transaction != null) transaction.Rollback();
        throw;
      }
      finally
      {
        transaction = null;
        Close(open);
      }
      return context;
    }

    private SyncContext NewContext(SyncGroupMetadata groupMetadata, SyncSession syncSession)
    {
      SyncContext context = new SyncContext();
      context.DataSet = new DataSet();
      context.GroupProgress = new SyncGroupProgress();
      context.GroupProgress.GroupName = groupMetadata.GroupName;
      context.OriginatorId = syncSession == null ? 0 : syncSession.OriginatorId;
      return context;
    }

    private static SyncTableProgress NewProgress(SyncContext context, SyncTableMetadata tableMetadata)
    {
      SyncTableProgress progress = new SyncTableProgress();
      progress.TableName = tableMetadata.TableName;
      context.GroupProgress.TablesProgress.Add(progress);
      return progress;
    }

    private void OnSyncProgress(SyncTableMetadata tableMetadata, SyncTableProgress progress, SyncGroupMetadata groupMetadata, SyncContext context, SyncStage stage)
    {
      SyncProgress?.Invoke(this, new SyncProgressEventArgs(tableMetadata, progress, groupMetadata, context.GroupProgress, stage));
    }

    private Dictionary<string, object> SessionValues(SyncSession syncSession)
    {
      Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      if (syncSession != null)
      {
        if (syncSession.SyncParameters != null)
          foreach (SyncParameter parameter in syncSession.SyncParameters) values[Name(parameter.Name)] = parameter.Value;
        values["sync_client_id"] = syncSession.ClientId;
        values["sync_originator_id"] = syncSession.OriginatorId;
      }
      values["sync_batch_size"] = BatchSize;
      // This is always false in this stub because no failed change is ever retried. The real
      // provider sets it to true when a conflict handler asks to retry with force write.
      values["sync_force_write"] = false;
      return values;
    }

    private static string Name(string parameterName)
    {
      return parameterName.TrimStart('@', ':', '?');
    }

    private void Bind(IDbCommand command, Dictionary<string, object> values, SyncAdapter adapter, DataRow row)
    {
      command.Transaction = transaction;
      foreach (IDataParameter parameter in command.Parameters)
      {
        if (parameter.Direction == ParameterDirection.Output) continue;
        string name = Name(parameter.ParameterName);
        string column = row == null ? null : adapter.ClientColumn(string.IsNullOrEmpty(parameter.SourceColumn) ? name : parameter.SourceColumn);
        object value;
        if (column != null && row.Table.Columns.Contains(column))
        {
          DataRowVersion version = row.RowState == DataRowState.Deleted || (parameter.SourceVersion == DataRowVersion.Original && row.HasVersion(DataRowVersion.Original))
            ? DataRowVersion.Original : DataRowVersion.Current;
          parameter.Value = row[column, version];
        }
        else if (values.TryGetValue(name, out value))
        {
          parameter.Value = value ?? DBNull.Value;
        }
      }
    }

    private Dictionary<string, object> Read(IDbCommand command, Dictionary<string, object> values)
    {
      Bind(command, values, null, null);
      Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      using (IDataReader reader = command.ExecuteReader())
      {
        if (reader.Read())
          for (int i = 0; i < reader.FieldCount; i++) result[reader.GetName(i)] = reader.GetValue(i);
      }
      foreach (IDataParameter parameter in command.Parameters)
        if (parameter.Direction != ParameterDirection.Input && !result.ContainsKey(Name(parameter.ParameterName)) && parameter.Value != null && !(parameter.Value is DBNull))
          result[Name(parameter.ParameterName)] = parameter.Value;
      return result;
    }

    private int Select(SyncAdapter adapter, IDbCommand command, DataTable table, Dictionary<string, object> values, DataRowState state)
    {
      if (command == null) return 0;
      Bind(command, values, null, null);
      int count = 0;
      using (IDataReader reader = command.ExecuteReader())
      {
        while (reader.Read())
        {
          DataRow row = table.NewRow();
          for (int i = 0; i < reader.FieldCount; i++)
          {
            string column = adapter.ClientColumn(reader.GetName(i));
            if (table.Columns.Contains(column)) row[column] = reader.GetValue(i);
          }
          table.Rows.Add(row);
          if (state != DataRowState.Added) row.AcceptChanges();
          if (state == DataRowState.Modified) row.SetModified();
          if (state == DataRowState.Deleted) row.Delete();
          count++;
        }
      }
      return count;
    }

    private int Apply(SyncAdapter adapter, IDbCommand command, DataTable table, DataRowState state, Dictionary<string, object> values, SyncTableProgress progress, SyncStage stage)
    {
      int count = 0;
      DataViewRowState rows = state == DataRowState.Deleted ? DataViewRowState.Deleted : state == DataRowState.Added ? DataViewRowState.Added : DataViewRowState.ModifiedCurrent;
      foreach (DataRow row in table.Select(null, null, rows))
      {
        count++;
        progress.RowIndex++;
        string error = null;
        try
        {
          if (command == null) error = "No command to apply this change.";
          else
          {
            Bind(command, values, adapter, row);
            Dictionary<string, object> returned = new Dictionary<string, object>();
            int changed;
            using (IDataReader reader = command.ExecuteReader())
            {
              if (reader.Read())
                for (int i = 0; i < reader.FieldCount; i++) returned[reader.GetName(i)] = reader.GetValue(i);
              reader.Close();
              changed = reader.RecordsAffected;
            }
            foreach (IDataParameter parameter in command.Parameters)
              if (parameter.Direction != ParameterDirection.Input && parameter.Value != null && !(parameter.Value is DBNull))
                returned[string.IsNullOrEmpty(parameter.SourceColumn) ? Name(parameter.ParameterName) : parameter.SourceColumn] = parameter.Value;
            // Here a change counts as failed only when RecordsAffected is zero or less. The real
            // provider can also read a sync_row_count output parameter. It then runs
            // SelectConflictUpdatedRowsCommand or SelectConflictDeletedRowsCommand to classify the
            // conflict and raises ApplyChangeFailed. This stub never runs those commands and has
            // no such event; it only records the row in progress.Conflicts.
            if (changed <= 0) error = "No row was changed.";
            else
              foreach (KeyValuePair<string, object> value in returned)
                if (table.Columns.Contains(adapter.ClientColumn(value.Key)))
                  row[adapter.ClientColumn(value.Key)] = value.Value;
          }
        }
        catch (Exception e)
        {
          error = e.Message;
        }
        if (error == null)
        {
          progress.ChangesApplied++;
          continue;
        }
        progress.ChangesFailed++;
        SyncConflict conflict = new SyncConflict();
        conflict.ConflictType = error == "No row was changed." ? ConflictType.Unknown : ConflictType.ErrorsOccurred;
        conflict.SyncStage = stage;
        conflict.ErrorMessage = error;
        conflict.ClientChange = table.Clone();
        conflict.ClientChange.BeginLoadData();
        conflict.ClientChange.ImportRow(row);
        progress.Conflicts.Add(conflict);
      }
      return count;
    }

    private bool Open()
    {
      if (Connection.State == ConnectionState.Open) return false;
      Connection.Open();
      return true;
    }

    private void Close(bool open)
    {
      if (open) Connection.Close();
    }
  }
}
