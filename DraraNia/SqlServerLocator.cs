/*
 * Finds the SQL Server instances on the network for FormNoConfigDB's server list, as
 * "server" or "server\instance".
 */
namespace DraraNia {
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Sql;

    public static class SqlServerLocator
    {
        public static string[] GetServers()
        {
            List<string> servers = new List<string>();
            foreach (DataRow row in SqlDataSourceEnumerator.Instance.GetDataSources().Rows)
            {
                string instance = row["InstanceName"] as string;
                servers.Add(string.IsNullOrEmpty(instance) ? (string) row["ServerName"] : (row["ServerName"] + "\\" + instance));
            }
            return servers.ToArray();
        }
    }
}
