// Stand-in for Sync Services for ADO.NET, the SQL Server Compact client provider
// (Microsoft.Synchronization.Data.SqlServerCe.SqlCeClientSyncProvider), over the SQL CE stand-in, written
// from its callers. What SQL CE's own change tracking would keep lives in the database itself:
//   __sysSyncState     one row: the client id, the local change counter Bsn, and Applying (1 while server
//                      changes are written, so that they are not taken for local changes)
//   __sysSyncTables    per synchronised table: the anchors last sent and received
//   <table>            gets the columns __sysInsertTxBsn and __sysChangeTxBsn, set by triggers on insert and on
//                      a change of any other column to the next value of Bsn
//   __sysDeleted_<table>  the values of the rows deleted locally, with __sysInsertTxBsn and __sysDeleteTxBsn
// The anchor sent is the value of Bsn when the changes were read.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Text;

namespace Microsoft.Synchronization.Data.SqlServerCe
{
  public class SqlCeClientSyncProvider : ClientSyncProvider
  {
    private SqlCeConnection connection;
    private SqlCeTransaction transaction;

    public SqlCeClientSyncProvider() { }

    public SqlCeClientSyncProvider(string connectionString) { ConnectionString = connectionString; }

    // createDatabase: make the database file when it does not exist yet
    public SqlCeClientSyncProvider(string connectionString, bool createDatabase) : this(connectionString)
    {
      if (createDatabase && !File.Exists(SourceFile))
        using (SqlCeEngine engine = new SqlCeEngine(connectionString))
          engine.CreateDatabase();
    }

    public string ConnectionString { get; set; }

    public IDbConnection Connection
    {
      get
      {
        if (connection == null)
          connection = new SqlCeConnection(ConnectionString);
        return connection;
      }
    }

    public IDbTransaction Transaction { get { return transaction; } }

    private string SourceFile { get { return new SqlCeConnection(ConnectionString).DataSource; } }

    public override Guid ClientId
    {
      get
      {
        bool opened = Open();
        try { return new Guid(Convert.ToString(Scalar("SELECT [ClientId] FROM [__sysSyncState]"))); }
        finally { Close(opened); }
      }
      set
      {
        bool opened = Open();
        try { Execute("UPDATE [__sysSyncState] SET [ClientId] = @id", "@id", value.ToString()); }
        finally { Close(opened); }
      }
    }

    public override void BeginTransaction(SyncSession syncSession)
    {
      Open();
      transaction = (SqlCeTransaction)connection.BeginTransaction();
    }

    public override void EndTransaction(bool commit, SyncSession syncSession)
    {
      if (transaction == null)
        return;
      if (commit)
        transaction.Commit();
      else
        transaction.Rollback();
      transaction.Dispose();
      transaction = null;
    }

    // Creates the table of the schema DataSet as the table's CreationOption asks, with its change tracking.
    public override void CreateSchema(SyncTable syncTable, SyncSchema syncSchema)
    {
      DataTable table = syncSchema.SchemaDataSet.Tables[syncTable.TableName];
      bool opened = Open();
      try
      {
        bool exists = Exists(syncTable.TableName);
        switch (syncTable.CreationOption)
        {
          case TableCreationOption.UseExistingTableOrFail:
            if (!exists)
              throw new InvalidOperationException("The table " + syncTable.TableName + " does not exist.");
            return;
          case TableCreationOption.CreateNewTableOrFail:
            if (exists)
              throw new InvalidOperationException("The table " + syncTable.TableName + " exists already.");
            break;
          case TableCreationOption.UploadExistingOrCreateNewTable:
            if (exists)
              return;
            break;
          case TableCreationOption.TruncateExistingOrCreateNewTable:
            if (exists)
            {
              Execute("DELETE FROM [" + syncTable.TableName + "]");
              return;
            }
            break;
          case TableCreationOption.DropExistingOrCreateNewTable:
            if (exists)
              DropTable(syncTable.TableName);
            break;
        }

        StringBuilder columns = new StringBuilder(), tombstone = new StringBuilder(), old = new StringBuilder();
        List<string> data = new List<string>();
        foreach (DataColumn column in table.Columns)
        {
          string type = SqlType(column);
          bool identity = column.AutoIncrement && type == "int";
          columns.AppendFormat("[{0}] {1}{2}{3}, ", column.ColumnName, type, identity ? " IDENTITY(1,1)" : "",
            column.AllowDBNull || identity ? "" : " NOT NULL");
          tombstone.AppendFormat("[{0}] {1}, ", column.ColumnName, type);
          old.AppendFormat("OLD.[{0}], ", column.ColumnName);
          data.Add("[" + column.ColumnName + "]");
        }
        string key = string.Join(", ", Array.ConvertAll(table.PrimaryKey, c => "[" + c.ColumnName + "]"));
        string name = syncTable.TableName, state = "(SELECT [Bsn] FROM [__sysSyncState])", when = " WHEN (SELECT [Applying] FROM [__sysSyncState]) = 0 BEGIN UPDATE [__sysSyncState] SET [Bsn] = [Bsn] + 1; ";
        Execute("CREATE TABLE [" + name + "] (" + columns + "[__sysInsertTxBsn] bigint DEFAULT 0, [__sysChangeTxBsn] bigint DEFAULT 0"
          + (key.Length > 0 ? ", PRIMARY KEY (" + key + "))" : ")"));
        Execute("DROP TABLE IF EXISTS [__sysDeleted_" + name + "]");
        Execute("CREATE TABLE [__sysDeleted_" + name + "] (" + tombstone + "[__sysInsertTxBsn] bigint, [__sysDeleteTxBsn] bigint)");
        Execute("CREATE TRIGGER [__sysInsert_" + name + "] AFTER INSERT ON [" + name + "]" + when
          + "UPDATE [" + name + "] SET [__sysInsertTxBsn] = " + state + ", [__sysChangeTxBsn] = " + state + " WHERE rowid = NEW.rowid; END");
        Execute("CREATE TRIGGER [__sysUpdate_" + name + "] AFTER UPDATE OF " + string.Join(", ", data) + " ON [" + name + "]" + when
          + "UPDATE [" + name + "] SET [__sysChangeTxBsn] = " + state + " WHERE rowid = NEW.rowid; END");
        Execute("CREATE TRIGGER [__sysDelete_" + name + "] AFTER DELETE ON [" + name + "]" + when
          + "INSERT INTO [__sysDeleted_" + name + "] VALUES (" + old + "OLD.[__sysInsertTxBsn], " + state + "); END");
        Execute("DELETE FROM [__sysSyncTables] WHERE [TableName] = @table", "@table", name);
      }
      finally { Close(opened); }
    }

    private static string SqlType(DataColumn column)
    {
      Type type = column.DataType;
      if (type == typeof(string))
        return column.MaxLength > 0 && column.MaxLength <= 4000 ? "nvarchar(" + column.MaxLength + ")" : "ntext";
      if (type == typeof(int) || type == typeof(uint) || type == typeof(short) || type == typeof(ushort))
        return "int";
      if (type == typeof(long) || type == typeof(ulong))
        return "bigint";
      if (type == typeof(byte) || type == typeof(sbyte))
        return "tinyint";
      if (type == typeof(bool))
        return "bit";
      if (type == typeof(DateTime))
        return "datetime";
      if (type == typeof(decimal))
        return "numeric";
      if (type == typeof(double))
        return "float";
      if (type == typeof(float))
        return "real";
      if (type == typeof(Guid))
        return "uniqueidentifier";
      if (type == typeof(byte[]))
        return "image";
      return "ntext";
    }

    private bool Exists(string tableName)
    {
      bool opened = Open();
      try { return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @table", "@table", tableName)) > 0; }
      finally { Close(opened); }
    }

    // Drops a synchronised table with its change tracking and anchors.
    private void DropTable(string tableName)
    {
      bool opened = Open();
      try
      {
        Execute("DROP TABLE IF EXISTS [" + tableName + "]");
        Execute("DROP TABLE IF EXISTS [__sysDeleted_" + tableName + "]");
        Execute("DELETE FROM [__sysSyncTables] WHERE [TableName] = @table", "@table", tableName);
      }
      finally { Close(opened); }
    }

    // The local inserts, updates and deletes since the anchor last sent, as Added, Modified and Deleted rows.
    public override SyncContext GetChanges(SyncGroupMetadata groupMetadata, SyncSession syncSession)
    {
      SyncContext context = new SyncContext();
      context.DataSet = new DataSet();
      context.DataSet.EnforceConstraints = false;
      context.GroupProgress = new SyncGroupProgress();
      context.GroupProgress.GroupName = groupMetadata.GroupName;
      bool opened = Open();
      try
      {
        long newAnchor = Convert.ToInt64(Scalar("SELECT [Bsn] FROM [__sysSyncState]"));
        context.NewAnchor = new SyncAnchor { Anchor = BitConverter.GetBytes(newAnchor) };
        foreach (SyncTableMetadata tableMetadata in groupMetadata.TablesMetadata)
        {
          string name = tableMetadata.TableName;
          long last = tableMetadata.LastSentAnchor == null || tableMetadata.LastSentAnchor.Anchor == null ? 0 : BitConverter.ToInt64(tableMetadata.LastSentAnchor.Anchor, 0);
          object[] window = { "@last", last, "@new", newAnchor };
          DataTable table = Fill(name, "SELECT * FROM [" + name + "] WHERE [__sysInsertTxBsn] > @last AND [__sysInsertTxBsn] <= @new", window);
          int inserts = table.Rows.Count;
          DataTable updates = Fill(name, "SELECT * FROM [" + name + "] WHERE [__sysChangeTxBsn] > @last AND [__sysChangeTxBsn] <= @new AND [__sysInsertTxBsn] <= @last", window);
          DataTable deletes = Fill(name, "SELECT * FROM [__sysDeleted_" + name + "] WHERE [__sysDeleteTxBsn] > @last AND [__sysDeleteTxBsn] <= @new AND [__sysInsertTxBsn] <= @last", window);
          foreach (DataTable part in new[] { updates, deletes })
            foreach (DataRow row in part.Rows)
              table.ImportRow(row);
          table.AcceptChanges();
          for (int i = 0; i < table.Rows.Count; i++)
          {
            if (i < inserts)
              table.Rows[i].SetAdded();
            else if (i < inserts + updates.Rows.Count)
              table.Rows[i].SetModified();
          }
          for (int i = table.Rows.Count - 1; i >= inserts + updates.Rows.Count; i--)
            table.Rows[i].Delete();
          foreach (string column in new[] { "__sysInsertTxBsn", "__sysChangeTxBsn", "__sysDeleteTxBsn" })
            if (table.Columns.Contains(column))
              table.Columns.Remove(column);
          context.DataSet.Tables.Add(table);

          SyncTableProgress progress = new SyncTableProgress();
          progress.TableName = name;
          progress.Inserts = inserts;
          progress.Updates = updates.Rows.Count;
          progress.Deletes = deletes.Rows.Count;
          context.GroupProgress.TablesProgress.Add(progress);
          OnSyncProgress(new SyncProgressEventArgs(tableMetadata, progress, groupMetadata, context.GroupProgress, SyncStage.GettingInserts));
        }
      }
      finally { Close(opened); }
      return context;
    }

    private DataTable Fill(string tableName, string sql, params object[] parameters)
    {
      DataTable table = new DataTable(tableName);
      table.Locale = CultureInfo.InvariantCulture;
      using (SqlCeCommand command = Command(sql, parameters))
      using (SqlCeDataAdapter adapter = new SqlCeDataAdapter(command))
        adapter.Fill(table);
      return table;
    }

    // Writes the server's changes: deletes by key, inserts and updates as an insert or an update of the row with that key.
    public override SyncContext ApplyChanges(SyncGroupMetadata groupMetadata, DataSet dataSet, SyncSession syncSession)
    {
      SyncContext context = new SyncContext();
      context.DataSet = dataSet;
      context.GroupProgress = new SyncGroupProgress();
      context.GroupProgress.GroupName = groupMetadata.GroupName;
      bool opened = Open();
      bool own = transaction == null;
      if (own)
        BeginTransaction(syncSession);
      bool ok = false;
      try
      {
        Execute("UPDATE [__sysSyncState] SET [Applying] = 1");
        foreach (SyncTableMetadata tableMetadata in groupMetadata.TablesMetadata)
        {
          DataTable table = dataSet.Tables[tableMetadata.TableName];
          if (table == null)
            continue;
          SyncTableProgress progress = new SyncTableProgress();
          progress.TableName = table.TableName;
          context.GroupProgress.TablesProgress.Add(progress);
          List<string> columns = new List<string>(), key = new List<string>();
          using (SqlCeDataReader reader = Command("PRAGMA table_info([" + table.TableName + "])").ExecuteReader())
            while (reader.Read())
            {
              string column = reader.GetString(1);
              if (table.Columns.Contains(column))
                columns.Add(column);
              if (Convert.ToInt32(reader.GetValue(5)) > 0)
                key.Add(column);
            }
          foreach (DataRow row in table.Rows)
          {
            DataRowVersion version = row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current;
            List<object> where = new List<object>();
            StringBuilder filter = new StringBuilder();
            foreach (string column in key)
            {
              filter.Append(filter.Length > 0 ? " AND " : "").AppendFormat("[{0}] = @k{1}", column, where.Count / 2);
              where.Add("@k" + where.Count / 2);
              where.Add(table.Columns.Contains(column) ? row[column, version] : null);
            }
            if (row.RowState == DataRowState.Deleted)
            {
              Execute("DELETE FROM [" + table.TableName + "] WHERE " + filter, where.ToArray());
              progress.Deletes++;
            }
            else if (row.RowState == DataRowState.Added || row.RowState == DataRowState.Modified)
            {
              List<object> values = new List<object>();
              StringBuilder set = new StringBuilder(), names = new StringBuilder(), marks = new StringBuilder();
              foreach (string column in columns)
              {
                string mark = "@v" + values.Count / 2;
                set.Append(set.Length > 0 ? ", " : "").AppendFormat("[{0}] = {1}", column, mark);
                names.Append(names.Length > 0 ? ", " : "").AppendFormat("[{0}]", column);
                marks.Append(marks.Length > 0 ? ", " : "").Append(mark);
                values.Add(mark);
                values.Add(row[column]);
              }
              values.AddRange(where);
              // Server changes are written here with no conflict check: an insert whose key
              // already exists locally updates that row, an update that finds no row inserts one,
              // and a delete of a missing row still counts as applied. The real
              // SqlCeClientSyncProvider treats such cases as conflicts and raises its
              // ApplyChangeFailed event, which this stub does not have.
              if (key.Count == 0 || Execute("UPDATE [" + table.TableName + "] SET " + set + " WHERE " + filter, values.ToArray()) == 0)
                Execute("INSERT INTO [" + table.TableName + "] (" + names + ") VALUES (" + marks + ")", values.ToArray());
              if (row.RowState == DataRowState.Added)
                progress.Inserts++;
              else
                progress.Updates++;
            }
            progress.ChangesApplied++;
            progress.RowIndex++;
          }
          OnSyncProgress(new SyncProgressEventArgs(tableMetadata, progress, groupMetadata, context.GroupProgress, SyncStage.ApplyingInserts));
        }
        Execute("UPDATE [__sysSyncState] SET [Applying] = 0");
        ok = true;
        OnChangesApplied(new ChangesAppliedEventArgs(groupMetadata, syncSession, context, connection, transaction));
      }
      finally
      {
        if (own)
          EndTransaction(ok, syncSession);
        Close(opened);
      }
      return context;
    }

    public override SyncAnchor GetTableReceivedAnchor(string tableName) { return Anchor(tableName, "ReceivedAnchor"); }

    public override SyncAnchor GetTableSentAnchor(string tableName) { return Anchor(tableName, "SentAnchor"); }

    public override void SetTableReceivedAnchor(string tableName, SyncAnchor anchor) { SetAnchor(tableName, "ReceivedAnchor", anchor); }

    // Also forgets the deletes that have been sent.
    public override void SetTableSentAnchor(string tableName, SyncAnchor anchor)
    {
      SetAnchor(tableName, "SentAnchor", anchor);
      if (anchor != null && anchor.Anchor != null)
      {
        bool opened = Open();
        try { Execute("DELETE FROM [__sysDeleted_" + tableName + "] WHERE [__sysDeleteTxBsn] <= @sent", "@sent", BitConverter.ToInt64(anchor.Anchor, 0)); }
        finally { Close(opened); }
      }
    }

    private SyncAnchor Anchor(string tableName, string column)
    {
      bool opened = Open();
      try
      {
        byte[] value = Scalar("SELECT [" + column + "] FROM [__sysSyncTables] WHERE [TableName] = @table", "@table", tableName) as byte[];
        return value == null ? null : new SyncAnchor { Anchor = value };
      }
      finally { Close(opened); }
    }

    private void SetAnchor(string tableName, string column, SyncAnchor anchor)
    {
      bool opened = Open();
      try
      {
        object value = anchor == null || anchor.Anchor == null ? (object)DBNull.Value : anchor.Anchor;
        if (Execute("UPDATE [__sysSyncTables] SET [" + column + "] = @anchor WHERE [TableName] = @table", "@anchor", value, "@table", tableName) == 0)
          Execute("INSERT INTO [__sysSyncTables] ([TableName], [" + column + "]) VALUES (@table, @anchor)", "@anchor", value, "@table", tableName);
      }
      finally { Close(opened); }
    }

    // Opens the connection when it is closed (then true) and makes the bookkeeping tables when missing.
    private bool Open()
    {
      bool opened = Connection.State != ConnectionState.Open;
      if (opened)
        connection.Open();
      Execute("CREATE TABLE IF NOT EXISTS [__sysSyncState] ([ClientId] nvarchar(36), [Bsn] bigint, [Applying] int)");
      Execute("CREATE TABLE IF NOT EXISTS [__sysSyncTables] ([TableName] nvarchar(255) PRIMARY KEY, [SentAnchor] image, [ReceivedAnchor] image)");
      if (Convert.ToInt32(Scalar("SELECT COUNT(*) FROM [__sysSyncState]")) == 0)
        Execute("INSERT INTO [__sysSyncState] VALUES (@id, 0, 0)", "@id", Guid.NewGuid().ToString());
      return opened;
    }

    private void Close(bool opened)
    {
      if (opened && transaction == null)
        connection.Close();
    }

    // parameters: name, value, name, value, ...
    private SqlCeCommand Command(string sql, params object[] parameters)
    {
      SqlCeCommand command = connection.CreateCommand();
      command.CommandText = sql;
      command.Transaction = transaction;
      for (int i = 0; i + 1 < parameters.Length; i += 2)
        command.Parameters.Add((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
      return command;
    }

    private int Execute(string sql, params object[] parameters)
    {
      using (SqlCeCommand command = Command(sql, parameters))
        return command.ExecuteNonQuery();
    }

    private object Scalar(string sql, params object[] parameters)
    {
      using (SqlCeCommand command = Command(sql, parameters))
        return command.ExecuteScalar();
    }
  }
}
