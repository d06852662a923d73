/*
 * Exercises FTDbConnection and FTDbCommand against the test MySQL database: a parameterised
 * insert, select and delete of one row in ftDraraNiaSubscriptions, and that ConnectionString and
 * Dispose pass through to the provider connection. The row uses FileType 90, and the delete, which
 * matches on type alone, must find exactly that one row.
 */
using System.Configuration;
using System.Data;
using JaldaRel.Data;
using Xunit;

namespace DraraNia.Tests.Foundation
{
	public class DataTests
	{
		[Fact]
		public void CommandsRunParameterisedSqlOnTheServer()
		{
			using (var connection = new FTDbConnection(new ConnectionStringSettings("Test", SettingsFixture.ConnectionString, "MySql.Data.MySqlClient")))
			{
				Assert.Equal(FTDbClient.MySql, connection.DbClient);
				FTDbCommand insert = connection.CreateCommand("INSERT INTO ftDraraNiaSubscriptions (FileType, FileName, FileContent) VALUES (@Type, @Name, @Content)");
				insert.AddParameter("@Type", DbType.Int32, (object)90);
				insert.AddParameter("@Name", DbType.String, "DataTests");
				insert.AddParameter("@Content", DbType.Binary, new byte[] { 1, 2, 3 });
				Assert.Equal(1, insert.ExecuteNonQuery());
				// The connection is closed again after ExecuteNonQuery, so the command opens and
				// closes it by itself.
				Assert.Equal(ConnectionState.Closed, connection.State);

				FTDbCommand select = connection.CreateCommand("SELECT FileContent FROM ftDraraNiaSubscriptions WHERE FileType = @Type AND FileName = @Name");
				select.AddParameter("@Type", DbType.Int32, (object)90);
				select.AddParameter("@Name", DbType.String, "DataTests");
				Assert.Equal(new byte[] { 1, 2, 3 }, select.ExecuteScalar());

				FTDbCommand delete = connection.CreateCommand("DELETE FROM ftDraraNiaSubscriptions WHERE FileType = @Type");
				// Here the parameter is typed with a System.Type instead of a DbType.
				delete.AddParameter("@Type", typeof(int), (object)90);
				Assert.Equal(1, delete.ExecuteNonQuery());
				Assert.Equal(ConnectionState.Closed, connection.State);
			}
		}

		[Fact]
		public void ConnectionStringAndDisposeReachTheProviderConnection()
		{
			var connection = new FTDbConnection(new ConnectionStringSettings("Test", SettingsFixture.ConnectionString, "MySql.Data.MySqlClient"));
			// Changing the connection string before Open switches the database, which Database
			// then reports.
			connection.ConnectionString = SettingsFixture.ConnectionString.Replace("Database=DraraNia", "Database=information_schema");
			connection.Open();
			Assert.Equal("information_schema", connection.Database);

			// The provider connection is captured before Dispose so that its state can still be
			// checked afterwards.
			var inner = connection.Connection;
			connection.Dispose();
			Assert.Equal(ConnectionState.Closed, inner.State);
		}
	}
}
