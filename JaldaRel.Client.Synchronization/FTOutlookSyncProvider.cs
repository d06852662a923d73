using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServerCe;
using Redemption;

using JaldaRel.Client.OutlookItems;
using JaldaRel.Client.OutlookItems.CdoConstants;
using JaldaRel.Client.OutlookProvider;
using JaldaRel.Configuration;
using JaldaRel.Log;
using JaldaRel.Subscriptions;

namespace JaldaRel.Client.Synchronization
{
	/// <summary>
	/// The local provider: one table per folder in the local database DraraNia.sdf, keyed by the Outlook EntryID
	/// (with MessageClass, FT_Tracking_DateModified and FT_ItemHashCode for the change tracking). Local changes are
	/// found by FTChangeTracking and go up with the values read from the Outlook items; server changes are written
	/// into the Outlook items. The server's key (the columns of the mapping's primary key, e.g. ServerID) is an
	/// ordinary column of the local table and finds the local row of a server row.
	/// </summary>
	public class FTOutlookSyncProvider : SqlCeClientSyncProvider
	{
		public readonly string EntryID_ColName = "EntryID";
		public readonly string MessageClass_ColName = "MessageClass";
		public readonly string DateModified_ColName = "FT_Tracking_DateModified";
		public readonly string ItemHashCode_ColName = "FT_ItemHashCode";

		private FTSubscriptionItem subscriptionItem;
		private FTSession outlookSession;
		private bool cancellationPending;

		public event EventHandler<FTGettingSchemaEventArgs> GettingSchema;
		public event EventHandler<FTFolderProgressEventArgs> ApplyingServerChanges;
		public event EventHandler<FTFolderProgressEventArgs> GettingOutlookItems;
		public event EventHandler<FTChangeTrackingEventArgs> ChangeTrackingProgress;

		/// <summary>The local database DraraNia.sdf in the application data folder.</summary>
		public FTOutlookSyncProvider()
			: this("Data Source=" + Path.Combine(FTSettings.AppDataFolder, "DraraNia.sdf"))
		{
		}

		public FTOutlookSyncProvider(string connectionString)
			: base(connectionString, true)
		{
		}

		/// <summary>The item being synchronised; setting it loads its SyncInitialized from the local database.</summary>
		public FTSubscriptionItem SubscriptionItem
		{
			get { return this.subscriptionItem; }
			set
			{
				this.subscriptionItem = value;
				if (value != null)
					value.SyncInitialized = Convert.ToBoolean(Scalar("SELECT [SyncInitialized] FROM [FT_SyncTables] WHERE [TableName] = @table", "@table", value.TableName) ?? false);
			}
		}

		public FTSession OutlookSession
		{
			get
			{
				if (this.outlookSession == null)
					this.outlookSession = new FTSession();
				return this.outlookSession;
			}
		}

		public void CloseOutlookSession()
		{
			if (this.outlookSession != null)
			{
				this.outlookSession.Dispose();
				this.outlookSession = null;
			}
		}

		public bool CancellationPending
		{
			get { return this.cancellationPending; }
			set { this.cancellationPending = value; }
		}

		public void StopSynchronization()
		{
			this.cancellationPending = true;
		}

		#region Local database

		// Opens the connection when it is closed (then true) and makes the provider's own tables when missing.
		private bool Open()
		{
			bool opened = Connection.State != ConnectionState.Open;
			if (opened)
				Connection.Open();
			Run(false, "CREATE TABLE IF NOT EXISTS [FT_DatabaseVersion] ([Version] nvarchar(20))");
			Run(false, "CREATE TABLE IF NOT EXISTS [FT_SyncTables] ([TableName] nvarchar(255) PRIMARY KEY, [SyncInitialized] bit)");
			Run(false, "CREATE TABLE IF NOT EXISTS [FT_UnreadTables] ([TableName] nvarchar(255) PRIMARY KEY)");
			return opened;
		}

		private void Close(bool opened)
		{
			if (opened && Transaction == null)
				Connection.Close();
		}

		private int Execute(string sql, params object[] parameters)
		{
			bool opened = Open();
			try
			{
				return (int)Run(false, sql, parameters);
			}
			finally
			{
				Close(opened);
			}
		}

		private object Scalar(string sql, params object[] parameters)
		{
			bool opened = Open();
			try
			{
				object value = Run(true, sql, parameters);
				return value == DBNull.Value ? null : value;
			}
			finally
			{
				Close(opened);
			}
		}

		// parameters: name, value, name, value, ...
		private object Run(bool scalar, string sql, params object[] parameters)
		{
			using (SqlCeCommand command = ((SqlCeConnection)Connection).CreateCommand())
			{
				command.CommandText = sql;
				command.Transaction = (SqlCeTransaction)Transaction;
				for (int i = 0; i + 1 < parameters.Length; i += 2)
					command.Parameters.Add((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
				return scalar ? command.ExecuteScalar() : command.ExecuteNonQuery();
			}
		}

		public string GetLocalDatabaseVersion()
		{
			return Convert.ToString(Scalar("SELECT [Version] FROM [FT_DatabaseVersion]"));
		}

		public void SetLocalDatabaseVersion(string version)
		{
			Execute("DELETE FROM [FT_DatabaseVersion]");
			Execute("INSERT INTO [FT_DatabaseVersion] ([Version]) VALUES (@version)", "@version", version);
		}

		/// <summary>Deletes the local database file; false when it cannot be deleted.</summary>
		public bool DropDatabase()
		{
			try
			{
				EndTransaction(false, null);
				Connection.Close();
				string file = ((SqlCeConnection)Connection).DataSource;
				if (File.Exists(file))
					File.Delete(file);
				return true;
			}
			catch (Exception ex)
			{
				FTLog.Error("DropDatabase: " + ex.Message);
				return false;
			}
		}

		public bool CreateDataBase()
		{
			string file = ((SqlCeConnection)Connection).DataSource;
			if (File.Exists(file))
				return false;
			using (SqlCeEngine engine = new SqlCeEngine(ConnectionString))
				engine.CreateDatabase();
			return true;
		}

		public bool TableExists(string tableName)
		{
			return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @table", "@table", tableName)) > 0;
		}

		/// <summary>
		/// The next run of the folder resynchronises it: every server row comes down again (the anchor received is
		/// forgotten and SyncInitialized is cleared), and is written into the items it belongs to.
		/// </summary>
		public bool ResetFolder(FTSubscriptionItem subscriptionItem)
		{
			try
			{
				SetTableReceivedAnchor(subscriptionItem.TableName, null);
				SetSyncInitialized(subscriptionItem.TableName, false, null, null);
				subscriptionItem.SyncInitialized = false;
				return true;
			}
			catch (Exception ex)
			{
				FTLog.Error("ResetFolder: " + ex.Message);
				return false;
			}
		}

		public void SetSyncInitialized(string tableName, bool value, SqlCeConnection conn, SqlCeTransaction transaction)
		{
			if (Execute("UPDATE [FT_SyncTables] SET [SyncInitialized] = @value WHERE [TableName] = @table", "@value", value, "@table", tableName) == 0)
				Execute("INSERT INTO [FT_SyncTables] ([TableName], [SyncInitialized]) VALUES (@table, @value)", "@value", value, "@table", tableName);
			if (this.subscriptionItem != null && this.subscriptionItem.TableName == tableName)
				this.subscriptionItem.SyncInitialized = value;
		}

		/// <summary>Whether the items the server inserts or updates in the folder of the table are shown as unread.</summary>
		public bool GetShowUpdatedItemsAsUnread(string tableName)
		{
			return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM [FT_UnreadTables] WHERE [TableName] = @table", "@table", tableName)) > 0;
		}

		public void SetShowUpdatedItemsAsUnread(string tableName, bool value)
		{
			Execute("DELETE FROM [FT_UnreadTables] WHERE [TableName] = @table", "@table", tableName);
			if (value)
				Execute("INSERT INTO [FT_UnreadTables] ([TableName]) VALUES (@table)", "@table", tableName);
		}

		/// <summary>
		/// The local table of the folder of SubscriptionItem: the server's columns, all nullable, keyed by EntryID, with
		/// the columns of the change tracking. Without the table in the schema, the schema is asked for (GettingSchema).
		/// </summary>
		public override void CreateSchema(SyncTable syncTable, SyncSchema syncSchema)
		{
			if (syncSchema == null || !syncSchema.SchemaDataSet.Tables.Contains(syncTable.TableName))
			{
				Collection<string> tableNames = new Collection<string>();
				tableNames.Add(syncTable.TableName);
				FTGettingSchemaEventArgs args = new FTGettingSchemaEventArgs(tableNames, null);
				if (GettingSchema != null)
					GettingSchema(this, args);
				syncSchema = args.Schema;
			}
			DataTable table = syncSchema.SchemaDataSet.Tables[syncTable.TableName];
			if (this.subscriptionItem == null || this.subscriptionItem.TableName != syncTable.TableName)
			{
				base.CreateSchema(syncTable, syncSchema); // e.g. the attachment table, with the key the caller gave it
				return;
			}
			table.PrimaryKey = null;
			foreach (DataColumn column in table.Columns)
			{
				column.AutoIncrement = false;
				column.AllowDBNull = true;
			}
			if (!table.Columns.Contains(EntryID_ColName))
				table.Columns.Add(EntryID_ColName, typeof(string)).MaxLength = 255;
			if (!table.Columns.Contains(MessageClass_ColName))
				table.Columns.Add(MessageClass_ColName, typeof(string)).MaxLength = 255;
			if (!table.Columns.Contains(DateModified_ColName))
				table.Columns.Add(DateModified_ColName, typeof(DateTime));
			if (!table.Columns.Contains(ItemHashCode_ColName))
				table.Columns.Add(ItemHashCode_ColName, typeof(int));
			table.Columns[EntryID_ColName].AllowDBNull = false;
			table.PrimaryKey = new DataColumn[] { table.Columns[EntryID_ColName] };
			base.CreateSchema(syncTable, syncSchema);
		}

		#endregion Local database

		#region Outlook

		private IRDOFolder GetFolder()
		{
			IRDOFolder folder = OutlookSession.GetFolder(this.subscriptionItem);
			if (folder == null)
				folder = OutlookSession.CreateFolder(this.subscriptionItem);
			if (folder == null)
				throw new InvalidOperationException("The Outlook folder " + this.subscriptionItem.FolderName + " cannot be opened.");
			return folder;
		}

		/// <summary>The client names of the server's key, e.g. ServerID.</summary>
		private List<string> GetClientPKColumns()
		{
			List<string> columns = new List<string>();
			foreach (FTMappingItem mappingItem in this.subscriptionItem.Mapping)
			{
				if (mappingItem.PrimaryKey)
					columns.Add(mappingItem.PropertyName);
			}
			return columns;
		}

		/// <summary>
		/// Runs the change tracking of the folder of SubscriptionItem: deleted, inserted and updated items.
		/// </summary>
		/// <returns>True when the synchronisation can go on (not stopped).</returns>
		public bool DoAsyncChangeTracking()
		{
			if (this.cancellationPending)
				return false;

			IRDOFolder folder = GetFolder();
			using (FTChangeTracking changeTracking = new FTChangeTracking())
			{
				changeTracking.ClientPKColumns = GetClientPKColumns();
				changeTracking.ChangeTrackingProgress += new EventHandler<FTChangeTrackingEventArgs>(ChangeTracking_ChangeTrackingProgress);
				bool opened = Open();
				try
				{
					SqlCeConnection conn = (SqlCeConnection)Connection;
					changeTracking.ProcessDeletedItems(folder, this.subscriptionItem, conn);
					// edits first: the new items' times would hide older edits from ProcessUpdatedItems
					if (!this.cancellationPending)
						changeTracking.ProcessUpdatedItems(folder, this.subscriptionItem, conn);
					if (!this.cancellationPending)
						changeTracking.ProcessInsertedItems(folder, this.subscriptionItem, conn);
				}
				finally
				{
					Close(opened);
				}
			}
			return !this.cancellationPending;
		}

		private void ChangeTracking_ChangeTrackingProgress(object sender, FTChangeTrackingEventArgs e)
		{
			if (ChangeTrackingProgress != null)
				ChangeTrackingProgress(this, e);
			if (e.Cancel || this.cancellationPending)
			{
				this.cancellationPending = true;
				e.Cancel = true;
			}
		}

		// raises the event; false when the synchronisation is to stop
		private bool OnFolderProgress(EventHandler<FTFolderProgressEventArgs> handler, int rowIndex, int rowCount, FTFolderProgressStage stage)
		{
			FTFolderProgressEventArgs args = new FTFolderProgressEventArgs(rowIndex, rowCount, this.subscriptionItem, stage);
			if (handler != null)
				handler(this, args);
			if (args.Cancel)
				this.cancellationPending = true;
			return !this.cancellationPending;
		}

		/// <summary>The local changes, with the values of their columns read from the Outlook items.</summary>
		public override SyncContext GetChanges(SyncGroupMetadata groupMetadata, SyncSession syncSession)
		{
			SyncContext context = base.GetChanges(groupMetadata, syncSession);
			DataTable table = context.DataSet.Tables[this.subscriptionItem.TableName];
			if (table == null)
				return context;

			DataRow[] rows = table.Select(null, null, DataViewRowState.Added | DataViewRowState.ModifiedCurrent);
			FTFolder folder = new FTFolder(GetFolder());
			FTMapping mapping = this.subscriptionItem.Mapping;
			for (int index = 0; index < rows.Length; index++)
			{
				if (!OnFolderProgress(GettingOutlookItems, index + 1, rows.Length, FTFolderProgressStage.GettingOutlookItems))
					throw new OperationCanceledException("The synchronization has been stopped.");
				DataRow row = rows[index];
				FTMailItem outlookItem = folder.FindItem(String.Format("EntryID = '{0}'", row[EntryID_ColName]));
				if (outlookItem == null)
					continue;
				foreach (DataColumn column in table.Columns)
				{
					if (!mapping.ContainsKey(column.ColumnName) || !mapping[column.ColumnName].CanRead)
						continue;
					try
					{
						object value = GetServerValue(outlookItem, mapping[column.ColumnName]);
						if (value == null || (value as string == "" && column.DataType != typeof(string)))
							row[column] = DBNull.Value;
						else
							row[column] = value;
					}
					catch (Exception ex)
					{
						FTLog.Error("GetChanges: " + column.ColumnName + ": " + ex.Message);
					}
				}
				outlookItem.Dispose();
			}
			return context;
		}

		// the property of the item, as FTChangeTracking reads it, converted back the way FTMailItem.Save converts
		private static object GetServerValue(FTMailItem outlookItem, FTMappingItem mappingItem)
		{
			string name = mappingItem.PropertyName;
			object value;
			FTCdoConstant cdo = FTCdoConstants.GetCdoConstant(name);
			if (!outlookItem.GetValue(name, out value))
			{
				if (cdo != null)
				{
					value = outlookItem.GetValue(cdo);
				}
				else
				{
					IRDOUserProperty property = outlookItem.UserProperties.Find(name, true);
					value = property == null ? null : property.Value;
				}
			}
			if (value is DateTime && cdo != null)
			{
				string mode = mappingItem.DateTimeMode.ToLower(), cdoMode = cdo.DateTimeMode.ToLower();
				if (mode == "utc" && cdoMode == "local")
					value = ((DateTime)value).ToUniversalTime();
				else if (mode == "local" && cdoMode == "utc")
					value = ((DateTime)value).ToLocalTime();
			}
			return mappingItem.GetServerValue(value);
		}

		/// <summary>
		/// Writes the server's changes into the Outlook items (new items for new rows, deleted items for deleted
		/// rows), then into the local table.
		/// </summary>
		public override SyncContext ApplyChanges(SyncGroupMetadata groupMetadata, DataSet dataSet, SyncSession syncSession)
		{
			DataTable table = dataSet.Tables[this.subscriptionItem.TableName];
			bool written = table == null || WriteOutlookItems(table);
			SyncContext context = base.ApplyChanges(groupMetadata, dataSet, syncSession);
			if (!written)
				throw new OperationCanceledException("The synchronization has been stopped.");
			return context;
		}

		// false when stopped before all rows were written
		private bool WriteOutlookItems(DataTable table)
		{
			foreach (string name in new string[] { EntryID_ColName, MessageClass_ColName })
				if (!table.Columns.Contains(name))
					table.Columns.Add(name, typeof(string));
			if (!table.Columns.Contains(DateModified_ColName))
				table.Columns.Add(DateModified_ColName, typeof(DateTime));
			if (!table.Columns.Contains(ItemHashCode_ColName))
				table.Columns.Add(ItemHashCode_ColName, typeof(int));

			IRDOFolder rdoFolder = GetFolder();
			FTFolder folder = new FTFolder(rdoFolder);
			List<string> keys = GetClientPKColumns();
			FTChangeTracking changeTracking = new FTChangeTracking();
			changeTracking.ClientPKColumns = keys;
			bool unread = GetShowUpdatedItemsAsUnread(table.TableName);
			DataRow[] rows = table.Select(null, null, DataViewRowState.Added | DataViewRowState.ModifiedCurrent | DataViewRowState.Deleted);
			for (int index = 0; index < rows.Length; index++)
			{
				if (!OnFolderProgress(ApplyingServerChanges, index + 1, rows.Length, FTFolderProgressStage.ApplyingServerChanges))
				{
					// the rows written so far go into the local table too; the next run brings the rest again
					for (; index < rows.Length; index++)
						rows[index].AcceptChanges();
					return false;
				}
				DataRow row = rows[index];
				try
				{
					bool deleted = row.RowState == DataRowState.Deleted;
					if (deleted)
						row.RejectChanges();
					string entryID = GetLocalEntryID(table, row, keys);
					row[EntryID_ColName] = (object)entryID ?? DBNull.Value;
					string filter = String.Format("EntryID = '{0}'", entryID);
					if (deleted)
					{
						row.AcceptChanges();
						row.Delete();
						IRDOMail rdoItem = entryID == null ? null : rdoFolder.Items.Find(filter);
						if (rdoItem != null)
							rdoItem.Delete();
						continue;
					}

					FTMailItem outlookItem = entryID == null ? null : folder.FindItem(filter);
					if (outlookItem == null)
					{
						IRDOMail rdoItem = rdoFolder.Items.Add(null);
						rdoItem.Save();
						outlookItem = folder.FindItem(String.Format("EntryID = '{0}'", rdoItem.EntryID));
					}
					if (unread)
						outlookItem.UnRead = true;
					outlookItem.Save(this.subscriptionItem, row);
					row[EntryID_ColName] = FTMapiUtils.GetLongTermEntryID(rdoFolder.Session, outlookItem.EntryID);
					row[MessageClass_ColName] = outlookItem.MessageClass;
					row[DateModified_ColName] = outlookItem.LastModificationTime;
					row[ItemHashCode_ColName] = changeTracking.GetItemHashCode(outlookItem, this.subscriptionItem);
					outlookItem.Dispose();
				}
				catch (Exception ex)
				{
					FTLog.Error("ApplyChanges: " + ex.Message);
				}
			}
			return true;
		}

		// the EntryID of the local row that holds the server key of the row (null when there is none)
		private string GetLocalEntryID(DataTable table, DataRow row, List<string> keys)
		{
			List<object> parameters = new List<object>();
			string filter = "";
			foreach (string key in keys)
			{
				if (!table.Columns.Contains(key) || row.IsNull(key))
					return null;
				filter += (filter.Length > 0 ? " AND " : "") + String.Format("[{0}] = @k{1}", key, parameters.Count / 2);
				parameters.Add("@k" + parameters.Count / 2);
				parameters.Add(row[key]);
			}
			if (filter.Length == 0)
				return null;
			object entryID = Scalar(String.Format("SELECT [{0}] FROM [{1}] WHERE {2}", EntryID_ColName, table.TableName, filter), parameters.ToArray());
			return entryID == null || entryID == DBNull.Value ? null : Convert.ToString(entryID);
		}

		/// <summary>
		/// Gives the keys the server assigned to uploaded inserts (the applied rows, with their EntryID) to the Outlook
		/// items and the local rows. Like any server change, this is no local change to upload.
		/// </summary>
		public void UpdatePrimaryKey(DataTable addedRows)
		{
			if (addedRows == null || !addedRows.Columns.Contains(EntryID_ColName))
				return;
			List<string> keys = GetClientPKColumns();
			keys.RemoveAll(key => !addedRows.Columns.Contains(key));
			DataTable table = new DataTable(addedRows.TableName);
			table.Columns.Add(EntryID_ColName, typeof(string));
			table.Columns.Add(DateModified_ColName, typeof(DateTime));
			foreach (string key in keys)
				table.Columns.Add(key, addedRows.Columns[key].DataType);
			FTFolder folder = new FTFolder(GetFolder());
			foreach (DataRow row in addedRows.Rows)
			{
				DataRow local = table.Rows.Add(row[EntryID_ColName]);
				foreach (string key in keys)
					local[key] = row[key];
				FTMailItem outlookItem = folder.FindItem(String.Format("EntryID = '{0}'", row[EntryID_ColName]));
				if (outlookItem == null)
				{
					table.Rows.Remove(local);
					continue;
				}
				foreach (string key in keys)
				{
					if (row.IsNull(key) || outlookItem.SetValue(key, row[key]))
						continue;
					IRDOUserProperty property = outlookItem.UserProperties.Find(key, true);
					if (property == null)
						property = outlookItem.UserProperties.Add(key, rdoUserPropertyType.olText, true, null);
					property.Value = row[key];
				}
				outlookItem.Save();
				local[DateModified_ColName] = outlookItem.LastModificationTime;
				outlookItem.Dispose();
			}
			table.AcceptChanges();
			foreach (DataRow row in table.Rows)
				row.SetModified();
			DataSet dataSet = new DataSet();
			dataSet.Tables.Add(table);
			SyncGroupMetadata groupMetadata = new SyncGroupMetadata();
			SyncTableMetadata tableMetadata = new SyncTableMetadata();
			tableMetadata.TableName = table.TableName;
			groupMetadata.TablesMetadata.Add(tableMetadata);
			base.ApplyChanges(groupMetadata, dataSet, null);
		}

		#endregion Outlook
	}
}
