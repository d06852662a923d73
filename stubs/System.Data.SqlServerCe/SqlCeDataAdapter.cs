// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite: see README.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
  public sealed class SqlCeDataAdapter : DbDataAdapter
  {
    public SqlCeDataAdapter() { }

    public SqlCeDataAdapter(SqlCeCommand selectCommand) { SelectCommand = selectCommand; }

    public new SqlCeCommand SelectCommand
    {
      get { return (SqlCeCommand)base.SelectCommand; }
      set { base.SelectCommand = value; }
    }
  }
}
