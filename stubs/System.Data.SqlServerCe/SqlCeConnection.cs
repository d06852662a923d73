// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite: see README.
// The .sdf file is a SQLite database file.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
  public sealed class SqlCeConnection : DbConnection
  {
    internal SqliteConnection Inner;

    public SqlCeConnection() { }

    public SqlCeConnection(string connectionString) { ConnectionString = connectionString; }

    public override string ConnectionString { get; set; } = "";

    public override string Database => DataSource;

    public override string DataSource => SourceFile(ConnectionString);

    public override string ServerVersion => Inner != null ? Inner.ServerVersion : "";

    public override ConnectionState State => Inner != null ? Inner.State : ConnectionState.Closed;

    // Like SQL CE, opening needs an existing database file (SqlCeEngine.CreateDatabase makes it).
    public override void Open()
    {
      if (State == ConnectionState.Open)
        throw new InvalidOperationException("The connection is already open.");
      Close();
      var builder = new DbConnectionStringBuilder();
      builder["Data Source"] = DataSource;
      builder["FailIfMissing"] = "True";
      builder["BinaryGUID"] = "False";
      Inner = new SqliteConnection(builder.ConnectionString);
      Inner.Open();
    }

    public override void Close()
    {
      if (Inner != null)
      {
        Inner.Dispose();
        Inner = null;
      }
    }

    public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }

    public new SqlCeCommand CreateCommand() { return new SqlCeCommand { Connection = this }; }

    protected override DbCommand CreateDbCommand() { return CreateCommand(); }

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
      if (State != ConnectionState.Open)
        throw new InvalidOperationException("The connection is not open.");
      // The isolationLevel argument is not passed on, so the transaction runs at SQLite's default
      // level. SQL CE starts it at the level asked for.
      return new SqlCeTransaction(this, Inner.BeginTransaction());
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        Close();
      base.Dispose(disposing);
    }

    // The file named by "Data Source" (other SQL CE keywords such as Password have no SQLite meaning).
    internal static string SourceFile(string connectionString)
    {
      var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? "" };
      object file;
      if (builder.TryGetValue("Data Source", out file) || builder.TryGetValue("DataSource", out file))
        return Convert.ToString(file);
      return "";
    }
  }

  public sealed class SqlCeTransaction : DbTransaction
  {
    readonly SqlCeConnection connection;
    internal readonly SqliteTransaction Inner;

    internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
    {
      this.connection = connection;
      Inner = inner;
    }

    protected override DbConnection DbConnection => connection;

    public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

    public override void Commit() { Inner.Commit(); }

    public override void Rollback() { Inner.Rollback(); }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        Inner.Dispose();
      base.Dispose(disposing);
    }
  }

  // Creates the empty database file (an empty file is an empty SQLite database).
  public sealed class SqlCeEngine : IDisposable
  {
    public SqlCeEngine() { }

    public SqlCeEngine(string connectionString) { LocalConnectionString = connectionString; }

    public string LocalConnectionString { get; set; }

    public void CreateDatabase()
    {
      string file = SqlCeConnection.SourceFile(LocalConnectionString);
      if (File.Exists(file))
        throw new IOException("The database file already exists: " + file);
      File.Create(file).Dispose();
    }

    public void Dispose() { }
  }
}
