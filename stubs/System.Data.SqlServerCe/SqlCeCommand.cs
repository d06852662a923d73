// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite: see README.
// SQLite takes the callers' [bracket] names, @name parameters and SQL CE type names as they are;
// Translate rewrites the few SQL CE forms it does not know.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
  public sealed class SqlCeCommand : DbCommand
  {
    readonly SqlCeParameterCollection parameters = new SqlCeParameterCollection();

    public SqlCeCommand() { }

    public SqlCeCommand(string commandText) { CommandText = commandText; }

    public SqlCeCommand(string commandText, SqlCeConnection connection)
    {
      CommandText = commandText;
      Connection = connection;
    }

    public override string CommandText { get; set; } = "";

    public override int CommandTimeout { get; set; }

    /// <summary>
    /// CommandType is stored but never read, so CommandText always runs as SQL. SQL CE instead
    /// treats CommandText as a table name under CommandType.TableDirect.
    /// </summary>
    public override CommandType CommandType { get; set; } = CommandType.Text;

    public override bool DesignTimeVisible { get; set; }

    public override UpdateRowSource UpdatedRowSource { get; set; }

    public new SqlCeConnection Connection { get; set; }

    protected override DbConnection DbConnection
    {
      get { return Connection; }
      set { Connection = (SqlCeConnection)value; }
    }

    public new SqlCeParameterCollection Parameters => parameters;

    protected override DbParameterCollection DbParameterCollection => parameters;

    protected override DbTransaction DbTransaction { get; set; }

    public override void Cancel() { }

    /// <summary>
    /// Prepare does nothing here. SQL CE prepares a compiled form of the command on the data
    /// source.
    /// </summary>
    public override void Prepare() { }

    protected override DbParameter CreateDbParameter() { return new SqlCeParameter(); }

    public override int ExecuteNonQuery()
    {
      using (SqliteCommand command = Build(Translate(CommandText)))
        return command.ExecuteNonQuery();
    }

    public override object ExecuteScalar()
    {
      using (SqlCeDataReader reader = ExecuteReader())
        return reader.Read() ? reader.GetValue(0) : null;
    }

    public new SqlCeDataReader ExecuteReader() { return ExecuteReader(CommandBehavior.Default); }

    public new SqlCeDataReader ExecuteReader(CommandBehavior behavior)
    {
      SqliteCommand command = Build(Translate(CommandText));
      return new SqlCeDataReader(command, command.ExecuteReader(behavior), 0);
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return ExecuteReader(behavior); }

    // An updatable result set reads "SELECT <columns> FROM <table> ..." with the row id in a hidden
    // first column, so that Update() can write the current row and Insert() can add rows.
    public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
    {
      string sql = Translate(CommandText);
      if ((options & ResultSetOptions.Updatable) == 0)
      {
        SqliteCommand readOnly = Build(sql);
        return new SqlCeResultSet(readOnly, readOnly.ExecuteReader(), 0, null, null);
      }
      Match select = SelectFromTable.Match(sql);
      if (!select.Success)
        throw new InvalidOperationException("An updatable result set needs SELECT ... FROM one table: " + CommandText);
      SqliteCommand command = Build("SELECT rowid AS [__ce_rowid], " + select.Groups["columns"].Value + " FROM " + select.Groups["table"].Value + select.Groups["rest"].Value);
      return new SqlCeResultSet(command, command.ExecuteReader(), 1, select.Groups["table"].Value, this);
    }

    SqliteCommand Build(string sql)
    {
      if (Connection == null || Connection.State != ConnectionState.Open)
        throw new InvalidOperationException("The command needs an open connection.");
      SqliteCommand command = Connection.Inner.CreateCommand();
      command.CommandText = sql;
      if (DbTransaction != null)
        command.Transaction = ((SqlCeTransaction)DbTransaction).Inner;
      // Only the name and value of each parameter reach SQLite. SqlDbType, DbType, Size and
      // Direction are not used, so the value's own .NET type decides how it is stored. SQL CE
      // instead converts the value to the parameter's declared type.
      foreach (SqlCeParameter parameter in parameters)
      {
        string name = parameter.ParameterName;
        if (!name.StartsWith("@"))
          name = "@" + name;
        command.Parameters.Add(new SqliteParameter(name, ToStored(parameter.Value)));
      }
      return command;
    }

    // Values go into SQLite as text for dates (sortable, so MAX and comparisons work) and Guids,
    // as integers for bool and enums; the declared column type turns them back when read.
    internal static object ToStored(object value)
    {
      if (value == null || value is DBNull)
        return DBNull.Value;
      if (value is DateTime)
        return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
      if (value is Guid)
        return value.ToString();
      if (value is bool)
        return (bool)value ? 1L : 0L;
      if (value is Enum)
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
      if (value is decimal)
        return ((decimal)value).ToString(CultureInfo.InvariantCulture);
      return value;
    }

    static readonly Regex SelectFromTable = new Regex(@"^\s*SELECT\s+(?<columns>.+?)\s+FROM\s+(?<table>\[[^\]]+\]|\w+)(?<rest>.*)$",
      RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex IdentityColumn = new Regex(@"(?<column>\[[^\]]+\]|\w+)\s+(?:int|integer|bigint)\s+IDENTITY(?:\s*\(\s*-?\d+\s*,\s*-?\d+\s*\))?",
      RegexOptions.IgnoreCase);
    static readonly Regex InlinePrimaryKey = new Regex(@"(AUTOINCREMENT[^,;()]*?)\s+PRIMARY\s+KEY(?:\s+(?:NON)?CLUSTERED)?", RegexOptions.IgnoreCase);
    static readonly Regex LastIdentity = new Regex(@"@@IDENTITY\b", RegexOptions.IgnoreCase);
    static readonly Regex SchemaTables = new Regex(@"\bINFORMATION_SCHEMA\.TABLES\b", RegexOptions.IgnoreCase);

    // SQL CE forms that SQLite lacks:
    //   <column> int|integer|bigint IDENTITY[(seed, increment)]  -> <column> INTEGER PRIMARY KEY AUTOINCREMENT
    //     (the table's PRIMARY KEY on that column alone is dropped; seed and increment are not kept)
    //   @@IDENTITY                 -> last_insert_rowid()
    //   INFORMATION_SCHEMA.TABLES  -> the tables listed in sqlite_master (TABLE_NAME, TABLE_TYPE)
    internal static string Translate(string sql)
    {
      Match identity = IdentityColumn.Match(sql);
      if (identity.Success)
      {
        string column = identity.Groups["column"].Value.Trim('[', ']');
        sql = IdentityColumn.Replace(sql, "${column} INTEGER PRIMARY KEY AUTOINCREMENT", 1);
        sql = InlinePrimaryKey.Replace(sql, "$1", 1);
        sql = Regex.Replace(sql, @",\s*(?:CONSTRAINT\s+(?:\[[^\]]+\]|\w+)\s+)?PRIMARY\s+KEY\s*(?:(?:NON)?CLUSTERED\s*)?\(\s*\[?"
          + Regex.Escape(column) + @"\]?\s*\)", "", RegexOptions.IgnoreCase);
      }
      sql = LastIdentity.Replace(sql, "last_insert_rowid()");
      sql = SchemaTables.Replace(sql, "(SELECT name AS TABLE_NAME, 'TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table')");
      return sql;
    }
  }

  public sealed class SqlCeParameter : DbParameter
  {
    public SqlCeParameter() { }

    public SqlCeParameter(string name, SqlDbType dataType)
    {
      ParameterName = name;
      SqlDbType = dataType;
    }

    public SqlCeParameter(string name, object value)
    {
      ParameterName = name;
      Value = value;
    }

    /// <summary>
    /// SqlDbType and DbType are kept apart here, so setting one leaves the other unchanged. In SQL
    /// CE the two follow each other.
    /// </summary>
    public SqlDbType SqlDbType { get; set; } = SqlDbType.NVarChar;

    public override DbType DbType { get; set; } = DbType.String;

    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

    public override bool IsNullable { get; set; }

    public override string ParameterName { get; set; } = "";

    public override int Size { get; set; }

    public override string SourceColumn { get; set; } = "";

    public override bool SourceColumnNullMapping { get; set; }

    public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

    public override object Value { get; set; }

    /// <summary>
    /// ResetDbType leaves DbType as it is. SQL CE goes back to inferring the type from the value.
    /// </summary>
    public override void ResetDbType() { }
  }

  public sealed class SqlCeParameterCollection : DbParameterCollection
  {
    readonly List<SqlCeParameter> list = new List<SqlCeParameter>();

    public SqlCeParameter Add(SqlCeParameter value)
    {
      list.Add(value);
      return value;
    }

    public SqlCeParameter Add(string parameterName, object value) { return Add(new SqlCeParameter(parameterName, value)); }

    public new SqlCeParameter this[int index] => list[index];

    public new SqlCeParameter this[string parameterName] => list[IndexOf(parameterName)];

    public override int Count => list.Count;

    public override object SyncRoot => ((ICollection)list).SyncRoot;

    public override bool IsFixedSize => false;

    public override bool IsReadOnly => false;

    public override bool IsSynchronized => false;

    public override int Add(object value)
    {
      list.Add((SqlCeParameter)value);
      return list.Count - 1;
    }

    public override void AddRange(Array values)
    {
      foreach (object value in values)
        Add(value);
    }

    public override void Clear() { list.Clear(); }

    public override bool Contains(object value) { return list.Contains(value as SqlCeParameter); }

    public override bool Contains(string value) { return IndexOf(value) >= 0; }

    public override void CopyTo(Array array, int index) { ((ICollection)list).CopyTo(array, index); }

    public override IEnumerator GetEnumerator() { return list.GetEnumerator(); }

    public override int IndexOf(object value) { return list.IndexOf(value as SqlCeParameter); }

    public override int IndexOf(string parameterName)
    {
      return list.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), parameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
    }

    public override void Insert(int index, object value) { list.Insert(index, (SqlCeParameter)value); }

    public override void Remove(object value) { list.Remove(value as SqlCeParameter); }

    public override void RemoveAt(int index) { list.RemoveAt(index); }

    public override void RemoveAt(string parameterName) { list.RemoveAt(IndexOf(parameterName)); }

    protected override DbParameter GetParameter(int index) { return list[index]; }

    protected override DbParameter GetParameter(string parameterName) { return this[parameterName]; }

    protected override void SetParameter(int index, DbParameter value) { list[index] = (SqlCeParameter)value; }

    protected override void SetParameter(string parameterName, DbParameter value) { list[IndexOf(parameterName)] = (SqlCeParameter)value; }
  }
}
