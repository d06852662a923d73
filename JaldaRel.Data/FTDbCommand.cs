/*
 * Wraps a provider DbCommand and forwards every DbCommand member to it, while tying the command to
 * an FTDbConnection that opens and closes the real connection around ExecuteNonQuery and
 * ExecuteScalar. The public constructor asks the connection for a command, which already carries
 * the inner connection and any current transaction. The internal constructor takes a ready
 * command. Both execute methods pass this object as owner to Open and Close, so the connection is
 * closed only by the call that opened it. The AddParameter overloads build parameters from the
 * wrapped command, add them to its collection, and map .NET types through GetDbType.
 */
using System;
using System.Data;
using System.Data.Common;
using JaldaRel.Configuration;
using JaldaRel.Exceptions;

namespace JaldaRel.Data
{
	public class FTDbCommand : DbCommand
	{
		/// <summary>
		/// Every forwarded member dereferences this field, and Dispose sets it to null, so any
		/// member used after disposal throws NullReferenceException.
		/// </summary>
		private DbCommand command = null;
		/// <summary>
		/// Used only for Open and Close around execution; Dispose drops this reference without
		/// disposing the connection, so the connection stays with whoever created it.
		/// </summary>
		private FTDbConnection connection = null;

		#region Members
		public DbCommand DbCommand
		{
			get { return this.command; }
		}
		#endregion

		#region Constructor
		public FTDbCommand(string commandText, FTDbConnection connection)
		{
			this.connection = connection;
			// CreateCommand returns another FTDbCommand, so this instance wraps a wrapper. When
			// this object executes, the inner one's Open returns early, because this outer call
			// has already recorded its signature on the shared connection.
			this.command = this.connection.CreateCommand(commandText);
		}

		internal FTDbCommand(DbCommand command, FTDbConnection connection)
		{
			this.connection = connection;
			this.command = command;
		}

		protected override void Dispose(bool disposing)
		{
			// Only the wrapped command is disposed here; the connection is merely forgotten.
			if (this.command != null)
			{
				this.command.Dispose();
				this.command = null;
			}

			if (this.connection != null)
			{
				this.connection = null;
			}
		}

		#endregion

		#region Wrappers for DbCommand methods
		public override void Cancel()
		{
			this.command.Cancel();
		}

		public override string CommandText
		{
			get
			{
				return this.command.CommandText;
			}
			set
			{
				this.command.CommandText = value;
			}
		}

		public override int CommandTimeout
		{
			get
			{
				return this.command.CommandTimeout;
			}
			set
			{
				this.command.CommandTimeout = value;
			}
		}

		public override CommandType CommandType
		{
			get
			{
				return this.command.CommandType;
			}
			set
			{
				this.command.CommandType = value;
			}
		}

		protected override DbParameter CreateDbParameter()
		{
			return this.command.CreateParameter();
		}

		protected override DbConnection DbConnection
		{
			get
			{
				return this.command.Connection;
			}
			set
			{
				this.command.Connection = value;
			}
		}

		protected override DbParameterCollection DbParameterCollection
		{
			get
			{
				return this.command.Parameters;
			}
		}

		protected override DbTransaction DbTransaction
		{
			get
			{
				return this.command.Transaction;
			}
			set
			{
				this.command.Transaction = value;
			}
		}

		public override bool DesignTimeVisible
		{
			get
			{
				return this.command.DesignTimeVisible;
			}
			set
			{
				this.command.DesignTimeVisible = value;
			}
		}

		/// <summary>
		/// Unlike ExecuteNonQuery and ExecuteScalar, this neither opens nor closes the connection,
		/// so the connection must already be open and stays open while the reader is in use.
		/// </summary>
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			return this.command.ExecuteReader(behavior);
		}

		public override int ExecuteNonQuery()
		{
			// DEBUG :: Database opens and closes connections when required
			try
			{
				// A signature is recorded only if the connection was closed. If another owner
				// already holds it open, both this Open and the Close in finally do nothing, so
				// that owner's connection and transaction survive the call.
				this.connection.Open(this);
				return this.command.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				// Runs on success and on failure, so a connection opened by this call is never
				// left open after it.
				this.connection.Close(this);
			}
		}

		public override object ExecuteScalar()
		{
			// DEBUG :: Database opens and closes connections when required
			try
			{
				// Same open and close pairing as ExecuteNonQuery, with this command as owner.
				this.connection.Open(this);
				return this.command.ExecuteScalar();
			}
			catch
			{
				throw;
			}
			finally
			{
				this.connection.Close(this);
			}
		}

		public override void Prepare()
		{
			this.command.Prepare();
		}

		public override UpdateRowSource UpdatedRowSource
		{
			get
			{
				return this.command.UpdatedRowSource;
			}
			set
			{
				this.command.UpdatedRowSource = value;
			}
		}
		#endregion

		#region Create Parameters
		public DbParameter AddParameter(string parameterName, DbType dbType)
		{
			// The parameter comes from the wrapped command's CreateParameter, so it is of the
			// provider's own type. Parameters resolves to the wrapped command's collection, so it
			// is added there.
			DbParameter parameter = this.CreateDbParameter();
			parameter.ParameterName = parameterName;
			parameter.DbType = dbType;
			this.Parameters.Add(parameter);
			return parameter;
		}

		public DbParameter AddParameter(string parameterName, DbType dbType, object value)
		{
			// Each overload builds on the plain name-and-type overload and then sets the extra
			// fields, so every path adds exactly one parameter.
			DbParameter parameter = this.AddParameter(parameterName, dbType);
			parameter.Value = value;
			return parameter;
		}

		public DbParameter AddParameter(string parameterName, DbType dbType, int size)
		{
			DbParameter parameter = this.AddParameter(parameterName, dbType);
			parameter.Size = size;
			return parameter;
		}

		public DbParameter AddParameter(string parameterName, DbType dbType, int size, object value)
		{
			DbParameter parameter = this.AddParameter(parameterName, dbType, size);
			parameter.Value = value;
			return parameter;
		}

		public DbParameter AddParameter(string parameterName, DbType dbType, string sourceColumn, object value)
		{
			DbParameter parameter = this.AddParameter(parameterName, dbType);
			parameter.SourceColumn = sourceColumn;
			parameter.Value = value;
			return parameter;
		}

		public DbParameter AddParameter(string parameterName, Type type)
		{
			return this.AddParameter(parameterName, this.GetDbType(type));
		}

		public DbParameter AddParameter(string parameterName, Type type, object value)
		{
			return this.AddParameter(parameterName, this.GetDbType(type), value);
		}

		public DbParameter AddParameter(string parameterName, Type type, string sourceColumn, object value)
		{
			return this.AddParameter(parameterName, this.GetDbType(type), sourceColumn, value);
		}

		public DbParameter AddParameter(string parameterName, Type type, int size)
		{
			return this.AddParameter(parameterName, this.GetDbType(type), size);
		}

		public DbParameter AddParameter(string parameterName, Type type, int size, object value)
		{
			return this.AddParameter(parameterName, this.GetDbType(type), size, value);
		}

		/// <summary>
		/// Matches Type.Name case-insensitively against DbType names. For example, typeof(int)
		/// gives "Int32" and maps to DbType.Int32, and typeof(string) maps to DbType.String.
		/// typeof(int?) has the name "Nullable`1", which fails to parse and falls back to
		/// DbType.Object.
		/// </summary>
		public DbType GetDbType(Type type)
		{
			// byte[] needs its own check because its name "Byte[]" is not a DbType name.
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
		#endregion
	}
}
