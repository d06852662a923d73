// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite: see README.
// Values come back as the .NET type of the declared SQL CE column type (Mono.Data.Sqlite maps
// int, bit, datetime, uniqueidentifier, image, money, ... by name; "integer" is SQL CE's int).
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
  /// <summary>
  /// Only None and Updatable are defined here. SQL CE's ResultSetOptions also has Scrollable,
  /// Sensitive and Insensitive.
  /// </summary>
  [Flags]
  public enum ResultSetOptions
  {
    None = 0,
    Updatable = 1
  }

  public class SqlCeDataReader : DbDataReader
  {
    readonly SqliteCommand command;
    internal readonly SqliteDataReader Inner;
    // Hidden leading columns (the row id of an updatable result set).
    internal readonly int Hidden;

    internal SqlCeDataReader(SqliteCommand command, SqliteDataReader inner, int hidden)
    {
      this.command = command;
      Inner = inner;
      Hidden = hidden;
    }

    public override int FieldCount => Inner.FieldCount - Hidden;

    public override bool HasRows => Inner.HasRows;

    public override bool IsClosed => Inner.IsClosed;

    public override int RecordsAffected => Inner.RecordsAffected;

    public override int Depth => 0;

    public override object this[int ordinal] => GetValue(ordinal);

    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool Read() { return Inner.Read(); }

    public override bool NextResult() { return Inner.NextResult(); }

    public override void Close()
    {
      Inner.Close();
      command.Dispose();
    }

    public override string GetName(int ordinal) { return Inner.GetName(ordinal + Hidden); }

    public override int GetOrdinal(string name) { return Inner.GetOrdinal(name) - Hidden; }

    public override string GetDataTypeName(int ordinal) { return Inner.GetDataTypeName(ordinal + Hidden); }

    public override Type GetFieldType(int ordinal)
    {
      return IsSqlCeInt(GetDataTypeName(ordinal)) ? typeof(int) : Inner.GetFieldType(ordinal + Hidden);
    }

    static bool IsSqlCeInt(string dataTypeName) { return string.Equals(dataTypeName, "INTEGER", StringComparison.OrdinalIgnoreCase); }

    public override object GetValue(int ordinal)
    {
      object value = Inner.GetValue(ordinal + Hidden);
      if (GetDataTypeName(ordinal) == "")
        return Expression(value);
      Type type = GetFieldType(ordinal);
      if (value is DBNull || type == typeof(object) || type.IsInstanceOfType(value))
        return value;
      if (type == typeof(Guid))
        return value is byte[] ? new Guid((byte[])value) : new Guid(value.ToString());
      return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    // An expression (COUNT, MAX, @@IDENTITY...) has no declared type: as on SQL CE, a count or an int
    // comes back as int, and a stored date (see SqlCeCommand.ToStored) as DateTime.
    static object Expression(object value)
    {
      DateTime date;
      if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue)
        return (int)(long)value;
      if (value is string && ((string)value).Length == 23
        && DateTime.TryParseExact((string)value, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        return date;
      return value;
    }

    public override int GetValues(object[] values)
    {
      int count = Math.Min(values.Length, FieldCount);
      for (int i = 0; i < count; i++)
        values[i] = GetValue(i);
      return count;
    }

    public override bool IsDBNull(int ordinal) { return Inner.IsDBNull(ordinal + Hidden); }

    public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal)); }

    public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }

    public override char GetChar(int ordinal) { return Convert.ToChar(GetValue(ordinal)); }

    public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture); }

    public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture); }

    public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture); }

    public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture); }

    public override Guid GetGuid(int ordinal) { return (Guid)GetValue(ordinal); }

    public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }

    public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal)); }

    public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }

    public override string GetString(int ordinal) { return Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture); }

    public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
    {
      return Copy((byte[])GetValue(ordinal), dataOffset, buffer, bufferOffset, length);
    }

    public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
    {
      return Copy(GetString(ordinal).ToCharArray(), dataOffset, buffer, bufferOffset, length);
    }

    static long Copy<T>(T[] data, long dataOffset, T[] buffer, int bufferOffset, int length)
    {
      if (buffer == null)
        return data.Length;
      int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
      Array.Copy(data, dataOffset, buffer, bufferOffset, count);
      return count;
    }

    public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }

    // The schema without the hidden columns, with SQL CE's int for "integer" columns.
    public override DataTable GetSchemaTable()
    {
      DataTable schema = Inner.GetSchemaTable();
      for (int i = 0; i < Hidden; i++)
        schema.Rows.RemoveAt(0);
      foreach (DataRow row in schema.Rows)
      {
        row["ColumnOrdinal"] = Convert.ToInt32(row["ColumnOrdinal"]) - Hidden;
        if (IsSqlCeInt(Convert.ToString(row["DataTypeName"])))
          row["DataType"] = typeof(int);
      }
      return schema;
    }
  }

  public sealed class SqlCeResultSet : SqlCeDataReader
  {
    readonly string table;
    readonly SqlCeCommand owner;
    readonly Dictionary<int, object> changes = new Dictionary<int, object>();

    internal SqlCeResultSet(SqliteCommand command, SqliteDataReader inner, int hidden, string table, SqlCeCommand owner)
      : base(command, inner, hidden)
    {
      this.table = table;
      this.owner = owner;
    }

    /// <summary>
    /// Reading moves forward only. SQL CE's result set can also move with ReadFirst, ReadLast,
    /// ReadPrevious, ReadAbsolute, ReadRelative and Seek, none of which exist here.
    /// </summary>
    public override bool Read()
    {
      changes.Clear();
      return base.Read();
    }

    public SqlCeUpdatableRecord CreateRecord()
    {
      string[] names = new string[FieldCount];
      for (int i = 0; i < names.Length; i++)
        names[i] = GetName(i);
      return new SqlCeUpdatableRecord(names);
    }

    // Adds a row with the values set on the record; fields not set take the column default.
    public void Insert(SqlCeUpdatableRecord record)
    {
      SqlCeCommand command = Write();
      StringBuilder columns = new StringBuilder(), values = new StringBuilder();
      for (int i = 0; i < record.Names.Length; i++)
      {
        if (!record.IsSet[i])
          continue;
        string separator = columns.Length > 0 ? ", " : "";
        columns.Append(separator).Append('[').Append(record.Names[i]).Append(']');
        values.Append(separator).Append("@p").Append(i);
        command.Parameters.Add("@p" + i, record.Values[i]);
      }
      command.CommandText = columns.Length == 0 ? "INSERT INTO " + table + " DEFAULT VALUES"
        : "INSERT INTO " + table + " (" + columns + ") VALUES (" + values + ")";
      using (command)
        command.ExecuteNonQuery();
    }

    public void SetValue(int ordinal, object value)
    {
      Write().Dispose();
      changes[ordinal] = value;
    }

    /// <summary>
    /// Besides SetValue, only these two typed setters exist here. SQL CE's result set has one
    /// setter per type, such as SetString and SetBoolean.
    /// </summary>
    public void SetInt32(int ordinal, int value) { SetValue(ordinal, value); }

    public void SetDateTime(int ordinal, DateTime value) { SetValue(ordinal, value); }

    // Writes the values set on the current row.
    public void Update()
    {
      SqlCeCommand command = Write();
      StringBuilder set = new StringBuilder();
      foreach (KeyValuePair<int, object> change in changes)
      {
        set.Append(set.Length > 0 ? ", " : "").Append('[').Append(GetName(change.Key)).Append("] = @p").Append(change.Key);
        command.Parameters.Add("@p" + change.Key, change.Value);
      }
      if (set.Length == 0)
        return;
      command.Parameters.Add("@rowid", Inner.GetInt64(0));
      command.CommandText = "UPDATE " + table + " SET " + set + " WHERE rowid = @rowid";
      using (command)
        command.ExecuteNonQuery();
      changes.Clear();
    }

    SqlCeCommand Write()
    {
      if (owner == null)
        throw new InvalidOperationException("The result set is not updatable.");
      return new SqlCeCommand("", owner.Connection) { Transaction = owner.Transaction };
    }
  }

  /// <summary>
  /// The record offers only the two indexers. SQL CE's updatable record also has typed getters and
  /// setters such as GetString and SetInt32.
  /// </summary>
  public sealed class SqlCeUpdatableRecord
  {
    internal readonly string[] Names;
    internal readonly object[] Values;
    internal readonly bool[] IsSet;

    internal SqlCeUpdatableRecord(string[] names)
    {
      Names = names;
      Values = new object[names.Length];
      IsSet = new bool[names.Length];
    }

    public object this[int ordinal]
    {
      get { return Values[ordinal]; }
      set
      {
        Values[ordinal] = value;
        IsSet[ordinal] = true;
      }
    }

    public object this[string name]
    {
      get { return this[Ordinal(name)]; }
      set { this[Ordinal(name)] = value; }
    }

    int Ordinal(string name)
    {
      int ordinal = Array.FindIndex(Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
      if (ordinal < 0)
        throw new IndexOutOfRangeException(name);
      return ordinal;
    }
  }
}
