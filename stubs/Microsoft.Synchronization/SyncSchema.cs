// Stand-in for Sync Services for ADO.NET (Microsoft.Synchronization.Data): table schema views over a DataSet,
// written from their callers.
using System;
using System.Collections.Generic;
using System.Data;

namespace Microsoft.Synchronization.Data
{
  /// <summary>Schema of the tables of a session; SchemaDataSet holds one DataTable per table (client column names).</summary>
  public class SyncSchema
  {
    public DataSet SchemaDataSet { get; set; } = new DataSet();
    public SyncSchemaTables Tables { get { return new SyncSchemaTables(SchemaDataSet); } }
  }

  public class SyncSchemaTables
  {
    private DataSet dataSet;
    internal SyncSchemaTables(DataSet dataSet) { this.dataSet = dataSet; }
    public SyncSchemaTable this[string tableName]
    {
      get { return dataSet.Tables.Contains(tableName) ? new SyncSchemaTable(dataSet.Tables[tableName]) : null; }
    }
  }

  public class SyncSchemaTable
  {
    private DataTable table;
    internal SyncSchemaTable(DataTable table) { this.table = table; }

    public string TableName { get { return table.TableName; } }

    public string[] PrimaryKey
    {
      get { return Array.ConvertAll(table.PrimaryKey, c => c.ColumnName); }
      set { table.PrimaryKey = Array.ConvertAll(value, n => table.Columns[n]); }
    }

    public SyncSchemaColumns Columns { get { return new SyncSchemaColumns(table); } }
    public SyncSchemaForeignKeys ForeignKeys { get { return new SyncSchemaForeignKeys(table.DataSet); } }
  }

  public class SyncSchemaColumns
  {
    private DataTable table;
    internal SyncSchemaColumns(DataTable table) { this.table = table; }
    public int Count { get { return table.Columns.Count; } }
    public SyncSchemaColumn this[int index] { get { return new SyncSchemaColumn(table.Columns[index]); } }
    public bool Contains(string columnName) { return table.Columns.Contains(columnName); }
    public SyncSchemaColumn Add(string columnName, Type dataType) { return new SyncSchemaColumn(table.Columns.Add(columnName, dataType)); }

    public void Remove(string columnName)
    {
      DataColumn column = table.Columns[columnName];
      if (Array.IndexOf(table.PrimaryKey, column) >= 0)
      {
        List<DataColumn> key = new List<DataColumn>(table.PrimaryKey);
        key.Remove(column);
        table.PrimaryKey = key.ToArray();
      }
      table.Columns.Remove(column);
    }
  }

  /// <summary>
  /// Only name, type, nullability and length are exposed here; the library's column also carries
  /// settings such as AutoIncrement and ProviderDataType.
  /// </summary>
  public class SyncSchemaColumn
  {
    private DataColumn column;
    internal SyncSchemaColumn(DataColumn column) { this.column = column; }
    public string ColumnName { get { return column.ColumnName; } }
    public Type DataType { get { return column.DataType; } }
    public bool AllowNull { get { return column.AllowDBNull; } set { column.AllowDBNull = value; } }
    public int MaxLength { get { return column.MaxLength; } set { column.MaxLength = value; } }
  }

  /// <summary>Foreign keys are kept as relations (without constraints) of the schema DataSet.</summary>
  public class SyncSchemaForeignKeys
  {
    private DataSet dataSet;
    internal SyncSchemaForeignKeys(DataSet dataSet) { this.dataSet = dataSet; }

    public void Add(string foreignKeyName, string parentTable, string[] parentColumns, string childTable, string[] childColumns)
    {
      DataColumn[] parent = Array.ConvertAll(parentColumns, n => dataSet.Tables[parentTable].Columns[n]);
      DataColumn[] child = Array.ConvertAll(childColumns, n => dataSet.Tables[childTable].Columns[n]);
      dataSet.Relations.Add(foreignKeyName, parent, child, false);
    }
  }
}
