/*
 * Wraps a provider connection chosen by a configured provider name and adds owner-tracked opening,
 * closing and transactions. Open, Close, BeginTransaction, Commit and Rollback take an owner
 * object. They record a signature built from the owner's hash code and the calling method, found
 * on the stack. Only a later call with the same owner from the same method closes the connection
 * or ends the transaction; calls from anyone else return without effect. Commands made by
 * CreateCommand share the inner connection and pick up the current transaction, and parameters,
 * adapters and command builders come from the same provider factory.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Diagnostics;
using System.Reflection;
using JaldaRel.Configuration;
using JaldaRel.Exceptions;

namespace JaldaRel.Data
{
	/// <summary>
	/// Values reported by DbClient; numbering starts at 1, so default(FTDbClient) is none of them.
	/// </summary>
	public enum FTDbClient
	{
		MySql = 1,
		Odbc = 2,
		OleDb = 3,
		Oracle = 4,
		SqlServer = 5
	}

	public class FTDbConnection : DbConnection
	{
		private string connectionName;
		private string connectionString;
		private string providerName;

		/// <summary>
		/// Resolved lazily by the DbProviderFactory property and set to null again by Dispose.
		/// </summary>
		private DbProviderFactory providerFactory;

		/// <summary>
		/// The inner connection that State, Open, Close and the other members forward to. It is
		/// disposed and set to null when Open(owner) fails to open it or when OnStateChange handles
		/// a break or a leftover signature. After that, Open(owner) and Close(owner) return
		/// immediately.
		/// </summary>
		private DbConnection connection;
		/// <summary>
		/// Set by BeginDbTransaction and cleared by Commit or Rollback. While it is set,
		/// CreateDbCommand attaches it to new commands and a matching Close(owner) throws instead
		/// of closing.
		/// </summary>
		private DbTransaction transaction;

		// DEBUG :: Internal signature to track the objects that owns the connection
		private string connectionSignature = null;
		// DEBUG :: Internal signature to track the objects that owns the transaction
		private string transactionSignature = null;

		#region Fields
		private DataSetDateTime? dateTimeMode;
		public DataSetDateTime DateTimeMode
		{
			get
			{
				// Filled from FTDateTime.DateTimeMode on the first read only; a value assigned
				// before that read wins.
				if (!dateTimeMode.HasValue)
					dateTimeMode = FTDateTime.DateTimeMode;

				return (DataSetDateTime)dateTimeMode;
			}
			set { dateTimeMode = value; }
		}
		#endregion

		#region Consutructor
		/// <summary>
		/// Looks up the named connection settings and hands them to the settings constructor.
		/// </summary>
		public FTDbConnection(string connectionName)
			: this(FTSettingsEx.ConnectionSettings(connectionName))
		{
		}

		public FTDbConnection(ConnectionStringSettings connectionSettings)
		{
			this.connectionName = connectionSettings.Name;
			this.connectionString = connectionSettings.ConnectionString;
			this.providerName = connectionSettings.ProviderName;

			// DbProviderFactory here is this class's property, so the factory is resolved from
			// providerName. That name must be assigned first; an empty name falls back to
			// System.Data.SqlClient.
			this.connection = DbProviderFactory.CreateConnection();
			this.connection.ConnectionString = this.connectionString;
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				// The transaction is released before the connection it belongs to. Any exception
				// from either is swallowed, so Dispose does not throw.
				if (this.transaction != null)
				{
					this.transaction.Dispose();
					this.transaction = null;
				}

				if (this.connection != null)
				{
					this.connection.Dispose();
					this.connection = null;
				}

				if (this.providerFactory != null)
				{
					this.providerFactory = null;
				}
			}
			catch { }
		}

		protected override void OnStateChange(StateChangeEventArgs e)
		{
			base.OnStateChange(e);

			// Only a transition away from Open is handled. A broken state, or either signature
			// still being recorded, causes the inner connection to be disposed and both signatures
			// cleared. Close(owner) clears connectionSignature before closing, so an owned close
			// does not meet this condition through that signature.
			if (e.OriginalState == System.Data.ConnectionState.Open)
			{
				// DEBUG :: If the connection is broken, or there is still a debug signature marked, then dispose of the connection
				if ((e.CurrentState & System.Data.ConnectionState.Broken) == System.Data.ConnectionState.Broken ||
					this.connectionSignature != null ||
					this.transactionSignature != null)
				{
					this.connectionSignature = null;
					this.transactionSignature = null;
					this.connection.Dispose();
					this.connection = null;
				}
			}
		}

		protected override DbProviderFactory DbProviderFactory
		{
			get
			{
				// Resolved once, using the same System.Data.SqlClient fallback as
				// CreateConnectionStringBuilder.
				if (this.providerFactory == null)
				{
					if (String.IsNullOrEmpty(this.providerName))
						this.providerName = "System.Data.SqlClient";
					this.providerFactory = DbProviderFactories.GetFactory(this.providerName);
				}

				return this.providerFactory;
			}
		}

		/// <summary>
		/// Static, so a connection string can be parsed from settings without opening anything,
		/// using the same provider fallback.
		/// </summary>
		public static DbConnectionStringBuilder CreateConnectionStringBuilder(ConnectionStringSettings connectionSettings)
		{
			string providerName = connectionSettings.ProviderName;
			if (String.IsNullOrEmpty(providerName))
				providerName = "System.Data.SqlClient";

			DbProviderFactory providerFactory = DbProviderFactories.GetFactory(providerName);
			DbConnectionStringBuilder connectionStringBuilder = providerFactory.CreateConnectionStringBuilder();
			connectionStringBuilder.ConnectionString = connectionSettings.ConnectionString;
			return connectionStringBuilder;
		}
		#endregion

		#region Methods - Create Command, Command Builder, Parameter and Data Adapter
		public FTDbCommand CreateCommand(string commandText)
		{
			// A null text becomes empty so that the provider command is always given a string.
			if (commandText == null)
				commandText = "";

			DbCommand command = CreateDbCommand();
			command.CommandText = commandText;
			// The internal constructor is used, so the provider command is wrapped directly
			// instead of through another CreateCommand call.
			return new FTDbCommand(command, this);
		}

		public DbCommandBuilder CreateCommandBuilder()
		{
			return this.DbProviderFactory.CreateCommandBuilder();
		}

		public DbParameter CreateDbParameter(string parameterName, DbType dbType)
		{
			DbParameter parameter = this.DbProviderFactory.CreateParameter();
			parameter.ParameterName = parameterName;
			parameter.DbType = dbType;
			return parameter;
		}

		public DbParameter CreateDbParameter(string parameterName, DbType dbType, object value)
		{
			DbParameter parameter = this.CreateDbParameter(parameterName, dbType);
			parameter.Value = value;
			return parameter;
		}

		public DbParameter CreateDbParameter(string parameterName, DbType dbType, string sourceColumn, object value)
		{
			DbParameter parameter = this.CreateDbParameter(parameterName, dbType);
			parameter.SourceColumn = sourceColumn;
			parameter.Value = value;
			return parameter;
		}

		public DbParameter CreateDbParameter(string parameterName, DbType dbType, int size)
		{
			DbParameter parameter = this.CreateDbParameter(parameterName, dbType);
			parameter.Size = size;
			return parameter;
		}

		public DbParameter CreateDbParameter(string parameterName, DbType dbType, int size, object value)
		{
			DbParameter parameter = this.CreateDbParameter(parameterName, dbType, size);
			parameter.Value = value;
			return parameter;
		}

		public DbParameter CreateDbParameter(string parameterName, Type type)
		{
			return this.CreateDbParameter(parameterName, this.GetDbType(type));
		}

		public DbParameter CreateDbParameter(string parameterName, Type type, object value)
		{
			return this.CreateDbParameter(parameterName, this.GetDbType(type), value);
		}

		public DbParameter CreateDbParameter(string parameterName, Type type, string sourceColumn, object value)
		{
			return this.CreateDbParameter(parameterName, this.GetDbType(type), sourceColumn, value);
		}

		public DbParameter CreateDbParameter(string parameterName, Type type, int size)
		{
			return this.CreateDbParameter(parameterName, this.GetDbType(type), size);
		}

		public DbParameter CreateDbParameter(string parameterName, Type type, int size, object value)
		{
			return this.CreateDbParameter(parameterName, this.GetDbType(type), size, value);
		}

		public DbType GetDbType(Type type)
		{
			if (type == typeof(byte[]))
				return DbType.Binary;

			try
			{
				return (DbType)Enum.Parse(typeof(DbType), type.Name, true);
			}
			catch (Exception)
			{
				return DbType.Object;
			}
		}

		public DbDataAdapter CreateDataAdapter()
		{
			return this.DbProviderFactory.CreateDataAdapter();
		}

		public DbDataAdapter CreateDataAdapter(DbCommand command)
		{
			DbDataAdapter dataAdapter = this.DbProviderFactory.CreateDataAdapter();
			dataAdapter.SelectCommand = command;
			return dataAdapter;
		}

		// DEBUG :: Methods to open and close connections based on the creating object
		public void Open(object owner)
		{
			// --- FIL0214
			if (this.connectionSignature != null)
				return;

			// Open returns early in two cases. The first is when a signature is already recorded:
			// the connection is held by another owner, so nested callers share it. The second is
			// when the inner connection was disposed after a failure.
			if (this.connection == null)
				return;

			// Only a closed connection is opened and signed. A connection already open without a
			// signature, for example from the plain Open, stays unsigned, and Close(owner) will
			// then leave it open.
			if (this.connection.State == System.Data.ConnectionState.Closed)
			{
				// Puts the stored string back if the inner connection's string is empty.
				if (String.IsNullOrEmpty(this.connection.ConnectionString))
					this.connection.ConnectionString = this.connectionString;

				// --- http://msdn.microsoft.com/en-us/library/cc716731.aspx
				this.connection.Open();

				// --- Bridging the ADO.NET bug method...
				// --- http://msdn.microsoft.com/en-us/library/ms366323(VS.80).aspx
				if (this.connection is OleDbConnection)
					((OleDbConnection)this.connection).ResetState();

				// --- http://forums.asp.net/p/894971/1124268.aspx#1124268
				if ((this.connection.State & System.Data.ConnectionState.Open) != System.Data.ConnectionState.Open)
					for (int attempts = 0; attempts < 10; attempts++)
					{
						if (this.connection is OleDbConnection)
							((OleDbConnection)this.connection).ResetState();

						// If the state is not Open right after opening, State is polled up to 10
						// times, 500 ms apart, which is about 5 seconds at most. ResetState
						// refreshes State for OleDb on each pass.
						if ((this.connection.State & System.Data.ConnectionState.Open) == System.Data.ConnectionState.Open)
							break;
						else
							System.Threading.Thread.Sleep(500);
					}

				if (this.connection is OleDbConnection)
					((OleDbConnection)this.connection).ResetState();

				if (this.connection.State == System.Data.ConnectionState.Open)
				{
					// DEBUG :: Create a signature in order to trace the connection back to its owner
					StackTrace stackTrace = new StackTrace();
					// Frame 1 is the method that called Open. For example, a call from
					// FTDbCommand.ExecuteNonQuery with an owner hash of 12345 gives
					// "12345:FTDbCommand(Int32 ExecuteNonQuery())". Close(owner) must be called
					// from a method that yields the same text.
					StackFrame stackFrame = stackTrace.GetFrame(1);
					MethodBase methodBase = stackFrame.GetMethod();
					this.connectionSignature = owner.GetHashCode().ToString() + ":" + methodBase.ReflectedType.Name + "(" + methodBase.ToString() + ")";
				}
				else
				{
					// DEBUG :: Clear any remaining markers
					this.connectionSignature = null;
					this.transactionSignature = null;
					// A connection that still did not open is disposed and dropped together with
					// both markers, so later owner calls become no-ops.
					this.connection.Dispose();
					this.connection = null;
				}
			}
		}

		public void Close(object owner)
		{
			// Close returns without acting if the connection is gone, already closed, or was never
			// signed by Open(owner).
			if (this.connection == null)
				return;
			if (this.connection.State == System.Data.ConnectionState.Closed)
				return;

			// --- FIL0214
			if (this.connectionSignature == null)
				return;

			if (this.connection.State == System.Data.ConnectionState.Open)
			{
				// DEBUG :: Check connection against the owner signature
				StackTrace stackTrace = new StackTrace();
				StackFrame stackFrame = stackTrace.GetFrame(1);
				MethodBase methodBase = stackFrame.GetMethod();
				string localSignature = owner.GetHashCode().ToString() + ":" + methodBase.ReflectedType.Name + "(" + methodBase.ToString() + ")";
				// Only the same owner calling from the same method closes the connection; any
				// other caller, such as a nested command, leaves it open. On a match while a
				// transaction is set, FTException is thrown, so Commit or Rollback must come
				// before the owner's Close.
				if (String.Compare(localSignature, this.connectionSignature) == 0)
				{
					// DEBUG :: Disconnect if there is no Transaction active because ADO.NET does not allow
					//          commiting/rollbacking and disposing of a Transaction with the Connection
					//          already disposed!
					if (this.transaction != null)
						throw new FTException("FTDbConnection.Close(): Cannot close Connection - has active Transaction!");
					else
					{
						// DEBUG :: Clear marker to enable Dispose
						this.connectionSignature = null;
						this.connection.Close();
					}
				}
			}
		}
		#endregion

		#region Transaction Controls
		public DbTransaction BeginTransaction(object owner, IsolationLevel isolationLevel)
		{
			// An existing transaction is returned without being re-signed. A nested caller
			// therefore joins the outer transaction, and its own Commit or Rollback will not
			// match, so only the first caller ends it.
			if (this.transaction != null)
				return this.transaction;

			// --- FIL0214 :: Já existe uma transação, logo não deveria (deve-se evitar...)
			if (this.transactionSignature != null)
				return this.transaction;

			// Goes through BeginDbTransaction, which stores the transaction; the inner connection
			// must already be open for the provider to begin one.
			this.BeginDbTransaction(isolationLevel);

			// DEBUG :: Create a signature in order to trace the connection back to its owner
			StackTrace stackTrace = new StackTrace();
			StackFrame stackFrame = stackTrace.GetFrame(1);
			MethodBase methodBase = stackFrame.GetMethod();
			// Built the same way as the connection signature, from the owner and the caller of
			// BeginTransaction.
			this.transactionSignature = owner.GetHashCode().ToString() + ":" + methodBase.ReflectedType.Name + "(" + methodBase.ToString() + ")";

			return this.transaction;
		}

		public void Commit(object owner)
		{
			if (this.transaction == null)
				return;

			if (this.transactionSignature == null)
				return;

			// DEBUG :: Check transaction against the owner signature
			StackTrace stackTrace = new StackTrace();
			StackFrame stackFrame = stackTrace.GetFrame(1);
			MethodBase methodBase = stackFrame.GetMethod();
			string localSignature = owner.GetHashCode().ToString() + ":" + methodBase.ReflectedType.Name + "(" + methodBase.ToString() + ")";
			// Commits and disposes only when the owner and calling method match those of
			// BeginTransaction; any other caller returns silently and leaves the transaction in
			// place.
			if (String.Compare(localSignature, this.transactionSignature) == 0)
			{
				// DEBUG :: Clear marker to enable Dispose
				this.transactionSignature = null;
				this.transaction.Commit();
				this.transaction.Dispose();
				this.transaction = null;
			}
		}

		public void Rollback(object owner)
		{
			if (this.transaction == null)
				return;

			if (this.transactionSignature == null)
				return;

			// DEBUG :: Check transaction against the owner signature
			StackTrace stackTrace = new StackTrace();
			StackFrame stackFrame = stackTrace.GetFrame(1);
			MethodBase methodBase = stackFrame.GetMethod();
			string localSignature = owner.GetHashCode().ToString() + ":" + methodBase.ReflectedType.Name + "(" + methodBase.ToString() + ")";
			// Same matching rule as Commit: only the starter of the transaction rolls it back.
			if (String.Compare(localSignature, this.transactionSignature) == 0)
			{
				// DEBUG :: Clear marker to enable Dispose
				this.transactionSignature = null;
				this.transaction.Rollback();
				this.transaction.Dispose();
				this.transaction = null;
			}
		}
		#endregion

		#region Members
		public DbConnection Connection
		{
			get { return this.connection; }
		}

		public DbTransaction Transaction
		{
			get { return this.transaction; }
		}

		public override string ConnectionString
		{
			get { return this.connectionString; }
			set
			{
				this.connectionString = value;
				// Both copies are updated so that Open(owner) can restore the string from
				// connectionString if the inner connection's string is found empty.
				this.connection.ConnectionString = value;
			}
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			// Base BeginTransaction overloads also end up here but record no signature, so
			// Commit(owner) and Rollback(owner) will not act on such a transaction.
			this.transaction = this.connection.BeginTransaction(isolationLevel);
			return this.transaction;
		}

		public override void ChangeDatabase(string databaseName)
		{
			this.connection.ChangeDatabase(databaseName);
		}

		public override string DataSource
		{
			get { return this.connection.DataSource; }
		}

		public override string Database
		{
			get { return this.connection.Database; }
		}

		public override string ServerVersion
		{
			get { return this.connection.ServerVersion; }
		}

		public override ConnectionState State
		{
			get { return this.connection.State; }
		}

		public override void Open()
		{
			// Opens directly with no signature; Close(owner) then returns early, and only the
			// plain Close closes the connection.
			this.connection.Open();
		}

		public override void Close()
		{
			this.connection.Close();
		}

		protected override DbCommand CreateDbCommand()
		{
			DbCommand command = this.DbProviderFactory.CreateCommand();
			command.CommandType = CommandType.Text;
			command.Connection = this.connection;
			// Only a transaction that exists when the command is created is attached; commands
			// made earlier keep no transaction.
			if (this.transaction != null)
				command.Transaction = this.transaction;
			return command;
		}

		public FTDbClient DbClient
		{
			get
			{
				// --- http://msdn.microsoft.com/en-us/library/system.data.sqlclient.sqlconnection(VS.71).aspx
				// --- http://msdn.microsoft.com/en-us/library/system.data.sqlclient.sqlconnection(v=VS.90).aspx
				string typeName = connection.GetType().Name.ToLower();

				// Compares the inner connection's lowercased type name. For example,
				// "SqlConnection" maps to SqlServer, and any unlisted type is reported as OleDb.
				if (typeName == "MySqlConnection".ToLower())
					return FTDbClient.MySql;
				else if (typeName == "OdbcConnection".ToLower())
					return FTDbClient.Odbc;
				else if (typeName == "OleDbConnection".ToLower())
					return FTDbClient.OleDb;
				else if (typeName == "OracleConnection".ToLower())
					return FTDbClient.Oracle;
				else if (typeName == "SqlConnection".ToLower())
					return FTDbClient.SqlServer;
				else
					return FTDbClient.OleDb;
			}
		}
		#endregion
	}
}
