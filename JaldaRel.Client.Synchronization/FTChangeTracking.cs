using System;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Threading;
using System.Windows.Forms;
using Redemption;

using JaldaRel.Exceptions;
using JaldaRel.Client.OutlookProvider;
using JaldaRel.Subscriptions;
using JaldaRel.Log;
using JaldaRel.Utils.SystemMonitor;
using JaldaRel.Client.OutlookItems;
using JaldaRel.Client.OutlookItems.CdoConstants;

namespace JaldaRel.Client.Synchronization
{
	/// <summary>
	/// Поиск изменений в порции Outlook-данных с помощью SQL-запроса и таблиц SqlServerCe.
	/// </summary>
	public class FTChangeTracking : IDisposable
	{
		#region Event <ChangeTrackingProgress>

		/// <summary>
		/// Метод-обработчик события Progress.
		/// </summary>
		public event EventHandler<FTChangeTrackingEventArgs> ChangeTrackingProgress;

		#endregion Event <ChangeTrackingProgress>

		/// <summary>
		/// Clinet PK needed for History synkhro while call method ProcessUpdatedItems. 
		/// </summary>
		private List<string> clientPKColumns;
		public List<string> ClientPKColumns
		{
			set { clientPKColumns = value; }
		} // ClientPKColumns

		/// <summary>
		/// Формат вывода даты в выводимых от компонента SQL-запросах.
		/// </summary>
		private string dateFormat = "yyyy-MM-dd HH:mm:ss.FFF";

		/// <summary>
		/// Имя колонки EntryID.
		/// </summary>
		public readonly string EntryID_ColName = "EntryID";

		/// <summary>
		/// Имя колонки MessageClass.
		/// </summary>
		public readonly string MessageClass_ColName = "MessageClass";

		/// <summary>
		/// Имя колонки FT_DateModified.
		/// </summary>
		public readonly string DateModified_ColName = "FT_Tracking_DateModified";

		/// <summary>
		/// Имя колонки FT_ItemHashCode.
		/// </summary>
		public readonly string ItemHashCode_ColName = "FT_ItemHashCode";
		public FTChangeTracking()
		{
		} // ctor

		public void Dispose()
		{
			// ничего такого здесь не нужно, для понятного и безопасного IDisposable не хватает обвального 
			// try-finally по всему коду. а также много других тонкостей, типа конструктора, protected void Dispose(bool disposing), и пр.
		} // Dispose()

		/// <summary>
		/// Обработка удалённых из Outlook (наш клиент) элементов.
		/// </summary>
		/// <param name="rdoFolder">Папка с данными.</param>
		/// <param name="subscriptionItem">Элемент подписки.</param>
		/// <param name="conn">Подключение к серверу SqlServerCe.</param>
		public void ProcessDeletedItems(IRDOFolder rdoFolder, FTSubscriptionItem subscriptionItem, SqlCeConnection conn)
		{
			int dtCount = 0, tableCount = 0, numOfDeletes = 0; DateTime startTimer;

			DateTime stopTimer;
			TimeSpan span;
			startTimer = DateTime.Now;
			span = new TimeSpan(startTimer.Ticks);

			DataTable dtIdChanges = null; DataView dvIdChanges = null; MAPITable mailFolderTable = null; 
			try
			{
				// Морока с БД CE.
				// 1. Работаем с данными без типов, поэтому в клиентскую таблицу записывать не удобно, быстрее через
				//     команды перебросить.
				// 2. Не удаётся создать table.Tablename [ColumnName], все равно нужны типы.
				// Поэтому с клиентской таблицей работаем по минимуму - для удаления записей.
				// Типы: EntryID [nvarchar], note_no [int], hashCode [int], LastModificationTime [datetime]
				
				dtIdChanges = GetDbData(conn, this.EntryID_ColName, subscriptionItem.TableName, null, null);
				// FT_Monitor
				Thread.Sleep(FTSystemTimeMonitor.Delay);
				
				dtCount = dtIdChanges.Rows.Count;

				// Если в таблице нет данных, то нечего удалять.
				if (dtCount == 0)
				{
					return;
				} // if (dtCount == 0)

				dvIdChanges = dtIdChanges.DefaultView;
				dvIdChanges.Sort = this.EntryID_ColName; // сортируем по EntryID для быстрого поиска в дальнейшем в таблице

				// FT_Monitor
				Thread.Sleep(FTSystemTimeMonitor.Delay);
				
				// Получаем MAPI-таблицу.
				try
				{
					mailFolderTable = rdoFolder.Items.MAPITable;
					tableCount = mailFolderTable.RowCount;
					// FT_Monitor
					Thread.Sleep(FTSystemTimeMonitor.Delay);
				}
				catch (Exception ex)
				{
					FTLog.Error("GetMapiTable: " + ex.Message);
					return;
				}

				object adoObject = null;
				ADODB._Recordset adoRs = null;
				try
				{
					// Ищем ID элементов в текущей папке наружи Outlook (ID оставшихся элементов уже
					// должны присутствовать в таблице FTSync).
					if (tableCount > 0)
					{
						string sql = "SELECT EntryID FROM FOLDER";
						string filterClause = subscriptionItem.GetClientFilterExpression(this.dateFormat);
						if (!String.IsNullOrEmpty(filterClause))
						{
							sql += " WHERE " + filterClause;
						}

						adoObject = mailFolderTable.ExecSQL(sql);

						adoRs = adoObject as ADODB._Recordset;
					}
				}
				catch (Exception ex)
				{
					FTLog.Error("MapiTable.ExecSQL: " + ex.Message);
					return;
				}

				try
				{
					// Подготавливаем таблицу FTMessages для обработки
					if (adoRs != null)
					{
						int rowCounter = 0;
						int recordCount = adoRs.RecordCount;
						while (!adoRs.EOF)
						{
							rowCounter++;

							object longId = FTMapiUtils.GetLongTermEntryID(rdoFolder.Session, adoRs.Fields["EntryID"].Value);

							int index = dvIdChanges.Find(longId);
							if (index != -1)
							{
								DataRowView drw = dvIdChanges[index];
								dtIdChanges.Rows.Remove(drw.Row);

								if (dvIdChanges.Count == 0)
								{
									break;
								}
							}

							// FT_Monitor
							Thread.Sleep(FTSystemTimeMonitor.Delay);

							adoRs.MoveNext();

							//Отдаем управление на формочку и ждем пока она вернется обратно
							if (rowCounter % 10 == 0 || rowCounter == recordCount)
							{
								if (this.ChangeTrackingProgress != null)
								{
									FTChangeTrackingEventArgs args = new FTChangeTrackingEventArgs(rowCounter, recordCount,
										subscriptionItem, FTChangeTrackingStage.ProcessingDeletes);
									this.ChangeTrackingProgress(this, args);

									if (args.Cancel)
									{
										return;
									}
								} // if
							} // if
						} // while

						adoRs.Close();
						adoRs = null;
					} // if (adoRs !=null)

					dtIdChanges.AcceptChanges();

					numOfDeletes = dtIdChanges.Rows.Count;

					if (numOfDeletes > 0)
					{
						string deleteSql = String.Format("DELETE FROM [{0}] WHERE [{1}] = @EntryID;", subscriptionItem.TableName, EntryID_ColName);
						using (SqlCeCommand delCmd = conn.CreateCommand())
						{
							delCmd.CommandText = deleteSql;

							SqlCeParameter sqlParam = new SqlCeParameter("@EntryID", SqlDbType.NVarChar);
							sqlParam.SourceColumn = this.EntryID_ColName;
							sqlParam.SourceVersion = DataRowVersion.Original;
							delCmd.Parameters.Add(sqlParam);

							ConnectionState conState = conn.State;
							if (conState == ConnectionState.Closed)
							{
								conn.Open();
							} // if

							foreach (DataRowView drw in dvIdChanges)
							{
								sqlParam.Value = drw[0];
								delCmd.ExecuteNonQuery();
								// FT_Monitor
								Thread.Sleep(FTSystemTimeMonitor.Delay);
							}

							if (conState == ConnectionState.Closed)
							{
								conn.Close();
							} // if
						} // using(SqlCeCommand sqlCmd)
					} // if (numOfDeletes > 0)
				}
				catch (Exception ex)
				{
					FTLog.Error(ex.Message);
				}
			} // try
			finally
			{
				if (dvIdChanges != null)
				{
					dvIdChanges.Dispose();
					dvIdChanges = null;
				}
				if (dtIdChanges != null)
				{
					dtIdChanges.Clear();
					dtIdChanges.Dispose();
					dtIdChanges = null;
				}
				if (mailFolderTable != null)
				{
					mailFolderTable = null;
				}

				stopTimer = DateTime.Now;
				span = new TimeSpan(stopTimer.Ticks);
			} // finally
		} // ProcessDeletedItems()

		/// <summary>
		/// Обработка новых элементов в Outlook (наш клиент).
		/// </summary>
		/// <param name="rdoFolder">Папка с данными.</param>
		/// <param name="subscriptionItem">Элемент подписки.</param>
		/// <param name="conn">Подключение к серверу SqlServerCe.</param>
		public void ProcessInsertedItems(IRDOFolder rdoFolder, FTSubscriptionItem subscriptionItem, SqlCeConnection conn)
		{
			int dtCount = 0, tableCount = 0, numOfInserts = 0;
			DateTime startTimer;

			DateTime stopTimer;
			TimeSpan span;
			startTimer = DateTime.Now;
			span = new TimeSpan(startTimer.Ticks);

			DataTable dtIdChanges = null; DataView dvIdChanges = null; MAPITable mailFolderTable = null;
			FTFolder outlookFolder = new FTFolder(rdoFolder);

			try
			{
				// Получаем MAPI-таблицу.
				try
				{
					mailFolderTable = rdoFolder.Items.MAPITable;
					tableCount = mailFolderTable.RowCount;
					// FT_Monitor
					Thread.Sleep(FTSystemTimeMonitor.Delay);
				}
				catch (Exception ex)
				{
					FTLog.Error("GetMapiTable: " + ex.Message);
					return;
				}

				// Если в папке нет элементов, то нечего проверять.
				if (tableCount == 0)
				{
					return;
				} // if (tableCount == 0)

				// Морока с БД CE.
				// 1. Работаем с данными без типов, поэтому в клиентскую таблицу записывать не удобно, быстрее через
				//    команды перебросить.
				// 2. Не удаётся создать table.Tablename [ColumnName], все равно нужны типы.
				// Поэтому с клиентской таблицей работаем по минимуму - для удаления записей.
				// Типы: EntryID [nvarchar], note_no [int], hashCode [int], LastModificationTime [datetime]
				DataTable localSchemaTable = GetLocalSchema(conn, subscriptionItem.TableName);
				localSchemaTable.PrimaryKey = null;
				localSchemaTable = RemoveSysColumnsAndSetAllowDBNull(localSchemaTable);
				
				dtIdChanges = GetDbData(conn, this.EntryID_ColName, subscriptionItem.TableName, null, null);
				
				dtCount = dtIdChanges.Rows.Count;
				dvIdChanges = dtIdChanges.DefaultView;
				dvIdChanges.Sort = this.EntryID_ColName; // сортируем по EntryID для быстрого поиска в дальнейшем в таблице

				object adoObject = null;
				ADODB._Recordset adoRs = null;

				try
				{
					// SQL запрос.
					string strSql = "SELECT {0} FROM FOLDER";

					// Устанавливаем фильтр SQL.
					try
					{
						if (tableCount > 0)
						{
							strSql = string.Format(strSql, "*");

							string filterClause = subscriptionItem.GetClientFilterExpression(this.dateFormat);
							if (!string.IsNullOrEmpty(filterClause))
							{
								strSql += (" WHERE " + filterClause);
							}
							adoObject = mailFolderTable.ExecSQL(strSql);
						} // if (tableCount > 0)

						adoRs = adoObject as ADODB._Recordset;
					}
					catch (Exception ex)
					{
						FTLog.Error("MapiTable.ExecSQL: " + ex.Message + "; SQL: " + strSql);
					}

					if (adoRs == null)
					{
						return;
					}

					if (adoRs.RecordCount == 0)
					{
						adoRs.Close();
						adoRs = null;
						return;
					}

					ConnectionState conState = conn.State;
					if (conState == ConnectionState.Closed)
					{
						conn.Open();
					} // if

					SqlCeCommand sqlCmd = GetDbCommand(conn, localSchemaTable);

					SqlCeResultSet sqlRs = sqlCmd.ExecuteResultSet(ResultSetOptions.Updatable);

					// Создаем список полей, включающий только эквивалентные поля Подписки, этот список
					// будем использовать для уменьшения количества проверяемых полей в случае отсутствия в нем и в OL      
					List<string> adoRsFields = new List<string>();
					for (int i = 0; i < adoRs.Fields.Count; i++)
					{
						if (subscriptionItem.EquivalenceFields.Contains(adoRs.Fields[i].Name))
						{
							adoRsFields.Add(adoRs.Fields[i].Name);
						}
					}

					int rowCounter = 0;
					int recordCount = adoRs.RecordCount;
					int localColCount = localSchemaTable.Columns.Count;
					while (!adoRs.EOF)
					{
						rowCounter++;

						string currColName = "";
						FTMailItem outlookItem = null;
						try
						{
							// Ищем, отсутствует элемент в таблице FTSync.
							string longId = FTMapiUtils.GetLongTermEntryID(rdoFolder.Session, adoRs.Fields["EntryID"].Value);
							int index = dvIdChanges.Find(longId);
							if (index == -1)
							{
								SqlCeUpdatableRecord dataRecord = sqlRs.CreateRecord();

								currColName = this.EntryID_ColName;
								dataRecord[this.EntryID_ColName] = longId;

								currColName = this.MessageClass_ColName;
								dataRecord[this.MessageClass_ColName] = adoRs.Fields["MessageClass"].Value;

								if (outlookItem == null)
								{
									outlookItem = outlookFolder.FindItem("EntryID = '" + longId + "'");
								}

								// Дату нужно обязательно записывать при создании новой записи, иначе после обновления подписки,
								// данная проверка перестанет работать корректно
								currColName = "LastModificationTime";
								dataRecord[this.DateModified_ColName] = outlookItem.LastModificationTime;
								int hashCode = GetItemHashCode(adoRs, adoRsFields, outlookItem, subscriptionItem, outlookFolder);
								dataRecord[this.ItemHashCode_ColName] = hashCode;

								sqlRs.Insert(dataRecord);

								numOfInserts++;
							} // if (index == -1)
						}
						catch (Exception ex)
						{
							FTLog.Error("Rows: " + ex.Message + " Field: " + currColName);
						}
						finally
						{
							if (outlookItem != null)
							{
								outlookItem.Dispose();
								outlookItem = null;
							}
						}

						// Перемещаемся к следующей записи в любом случае (если запись была, то она уже есть
						// и ее нужно пропустить)
						adoRs.MoveNext();

						// Отдаем управление на формочку и ждем пока она вернется обратно
						if (rowCounter % 10 == 0 || rowCounter == recordCount)
						{
							if (this.ChangeTrackingProgress != null)
							{
								FTChangeTrackingEventArgs args = new FTChangeTrackingEventArgs(rowCounter, recordCount,
									subscriptionItem, FTChangeTrackingStage.ProcessingInserts);
								this.ChangeTrackingProgress(this, args);

								if (args.Cancel)
								{
									break;
								}
							} // if (this.Progress)
						} // if (rowCounter % 10 == 0 || rowCounter == recordCount)
					} // while

					adoRs.Close();
					adoRs = null;

					sqlRs.Close();

					((SqlCeDataReader)sqlRs).Dispose();
					sqlRs = null;

					sqlCmd.Dispose();
					sqlCmd = null;

					if (conState == ConnectionState.Closed)
					{
						conn.Close();
					} // if
				} // try
				catch (Exception ex)
				{
					FTLog.Error(ex.Message);
				}
			} // try
			finally
			{
				if (dvIdChanges != null)
				{
					dvIdChanges.Dispose();
					dvIdChanges = null;
				}
				if (dtIdChanges != null)
				{
					dtIdChanges.Clear();
					dtIdChanges.Dispose();
					dtIdChanges = null;
				}
				if (mailFolderTable != null)
				{
					mailFolderTable = null;
				}
				if (outlookFolder != null)
				{
					outlookFolder.Dispose();
					outlookFolder = null;
				}

				stopTimer = DateTime.Now;
				span = new TimeSpan(stopTimer.Ticks);
			} // finally
		} // ProcessInsertedItems()

		/// <summary>
		/// Обработка обновлённых в Outlook (наш клиент) элементов.
		/// </summary>
		/// <param name="rdoFolder">Папка с данными.</param>
		/// <param name="subscriptionItem">Элемент подписки.</param>
		/// <param name="conn">Подключение к серверу SqlServerCe.</param>
		public void ProcessUpdatedItems(IRDOFolder rdoFolder, FTSubscriptionItem subscriptionItem, SqlCeConnection conn)
		{
			int dtCount = 0, tableCount = 0, numChanges = 0;
			DateTime startTimer;

			DateTime stopTimer;
			TimeSpan span;
			startTimer = DateTime.Now;
			span = new TimeSpan(startTimer.Ticks);

			DataTable localSchemaTable = null;
			DataView dvMailFolderTable = null; MAPITable mailFolderTable = null;
			FTFolder outlookFolder = new FTFolder(rdoFolder);

			try
			{
				// Дата последней модификации. Нужно выбирать помещенные раньше времени последнего обновления
				// в текущую базу элементы
				DateTime syncTime = new DateTime(1753, 1, 1); // SQLCE

				SqlCeParameter sqlParamForQuery;
				object maxModified = GetDbValue(conn, String.Format("MAX([{0}])", DateModified_ColName), subscriptionItem.TableName, null);

				if (maxModified != null && maxModified != DBNull.Value)
				{
					syncTime = Convert.ToDateTime(maxModified);
				}
				// Морока с БД CE.
				// 1. Работаем с данными без типов, поэтому в клиентскую таблицу записывать не удобно, быстрее через
				//    команды перебросить.
				// 2. Не удаётся создать table.Tablename [ColumnName], все равно нужны типы.
				// Поэтому с клиентской таблицей работаем по минимуму - для удаления записей.
				// Типы: EntryID [nvarchar], note_no [int], hashCode [int], LastModificationTime [datetime]

				localSchemaTable = GetLocalSchema(conn, subscriptionItem.TableName);
				localSchemaTable = RemoveSysColumnsAndSetAllowDBNull(localSchemaTable);

				// Получаем MAPI-таблицу.
				try
				{
					mailFolderTable = rdoFolder.Items.MAPITable;
					tableCount = mailFolderTable.RowCount;
					// FT_Monitor
					Thread.Sleep(FTSystemTimeMonitor.Delay);
				}
				catch (Exception ex)
				{
					FTLog.Error("GetMapiTable: " + ex.Message);
					return;
				}

				// Если в папке нет элементов, то нечего проверять.
				if (tableCount == 0)
				{
					return;
				} // if (tableCount == 0)
		
				object adoObject = null;
				ADODB._Recordset adoRs = null;

				try
				{
					// SQL запрос.
					string strSql = "SELECT {0} FROM FOLDER WHERE (LastModificationTime <> CreationTime) AND (LastModificationTime > '{1}')";

					// Устанавливаем фильтр SQL.
					try
					{
						if (tableCount > 0)
						{
							strSql = string.Format(strSql, "*", syncTime.ToString(dateFormat));

							string filterClause = subscriptionItem.GetClientFilterExpression(this.dateFormat);
							if (!String.IsNullOrEmpty(filterClause))
							{
								strSql += " AND " + filterClause;
							}
							strSql += " ORDER BY LastModificationTime;"; // для того чтобы была предсказуемо логичная последовательность обработки данных
							adoObject = mailFolderTable.ExecSQL(strSql);
						} // if (tableCount > 0)
						else
						{
							adoObject = null;
						}

						adoRs = adoObject as ADODB._Recordset;
					}
					catch (Exception ex)
					{
						FTLog.Error("MapiTable.ExecSQL: " + ex.Message + "; SQL: " + strSql);
					}

					if (adoRs == null)
					{
						return;
					}

					if (adoRs.RecordCount == 0)
					{
						adoRs.Close();
						adoRs = null;
						return;
					}

					if (!adoRs.EOF)
					{
						ConnectionState conState = conn.State;
						if (conState == ConnectionState.Closed)
						{
							conn.Open();
						} // if

						// WHERE
						SqlCeCommand sqlCmd = GetDbCommand(conn, localSchemaTable);
						sqlCmd.CommandText += String.Format(" WHERE [{0}] = @EntryID", EntryID_ColName);
						sqlParamForQuery = sqlCmd.Parameters.Add("@EntryID", "");

						// Создаем список полей, включающий только эквивалентные поля Подписки, этот список
						// будем использовать для уменьшения количества проверяемых полей в случае отсутствия в нем и в OL      
						List<string> adoRsFields = new List<string>();
						for (int i = 0; i < adoRs.Fields.Count; i++)
						{
							if (subscriptionItem.EquivalenceFields.Contains(adoRs.Fields[i].Name))
							{
								adoRsFields.Add(adoRs.Fields[i].Name);
							}
						}

						SqlCeResultSet sqlRs = null;
						int rowCounter = 0;
						int recordCount = adoRs.RecordCount;
						int localColCount = localSchemaTable.Columns.Count;
						while (!adoRs.EOF)
						{
							rowCounter++;

							string currColName = "";

							FTMailItem outlookItem = null;
							try
							{
								DateTime olModified = Convert.ToDateTime(adoRs.Fields["LastModificationTime"].Value);
								if (Math.Abs((olModified - syncTime).TotalMilliseconds) < 500) // повышаем точность сравнения
								{
									adoRs.MoveNext();
									continue;
								}

								sqlParamForQuery.Value = FTMapiUtils.GetLongTermEntryID(rdoFolder.Session, adoRs.Fields["EntryID"].Value);

								if (sqlRs != null)
								{
									sqlRs.Close();
									((SqlCeDataReader)sqlRs).Dispose();
								}
								sqlRs = sqlCmd.ExecuteResultSet(ResultSetOptions.Updatable);

								if (sqlRs.Read())
								{
									int currColIndex = -1;
									// Проверяем, изменился ли хэш-код элемента.
									if (outlookItem == null)
									{
										outlookItem = outlookFolder.FindItem(String.Format("EntryID = '{0}'", sqlParamForQuery.Value));
									}
									currColIndex = sqlRs.GetOrdinal(this.ItemHashCode_ColName);
									int dbCode = sqlRs.GetInt32(currColIndex);
									int olCode = GetItemHashCode(adoRs, adoRsFields, outlookItem, subscriptionItem, outlookFolder);
									if (olCode != dbCode)
									{
										sqlRs.SetInt32(currColIndex, olCode);

										currColName = "LastModificationTime";
										currColIndex = sqlRs.GetOrdinal(this.DateModified_ColName);
										sqlRs.SetDateTime(currColIndex, outlookItem.LastModificationTime);

										sqlRs.Update();

										numChanges++;
									} // if (olCode != dbCode)
								} // if (sqlRs.Read())
							} // try
							catch (Exception ex)
							{
								FTLog.Error("Rows: " + ex.Message + " Field: " + currColName);
							}
							finally
							{
								if (outlookItem != null)
								{
									outlookItem.Dispose();
									outlookItem = null;
								}
							}

							adoRs.MoveNext();

							//Отдаем управление на формочку и ждем пока она вернется обратно
							if (rowCounter % 10 == 0 || rowCounter == recordCount)
							{
								if (this.ChangeTrackingProgress != null)
								{
									FTChangeTrackingEventArgs args = new FTChangeTrackingEventArgs(rowCounter, recordCount,
										subscriptionItem, FTChangeTrackingStage.ProcessingUpdates);
									this.ChangeTrackingProgress(this, args);

									if (args.Cancel)
									{
										break;
									}
								} // if
							} // if
						} // while

						if (sqlRs != null)
						{
							sqlRs.Close();
							((SqlCeDataReader)sqlRs).Dispose();
							sqlRs = null;
						}

						if (sqlCmd != null)
						{
							sqlCmd.Dispose();
							sqlCmd = null;
						}

						if (conState == ConnectionState.Closed)
						{
							conn.Close();
						} // if
					} // if (!adoRs.EOF)
					
					adoRs.Close();
					adoRs = null;
				} // try
				catch (Exception ex)
				{
					FTLog.Error(ex.Message);
				}
			} // try
			finally
			{
				if (dvMailFolderTable != null)
				{
					dvMailFolderTable.Dispose();
					dvMailFolderTable = null;
				}
				if (localSchemaTable != null)
				{
					localSchemaTable.Clear();
					localSchemaTable.Dispose();
					localSchemaTable = null;
				}
				if (mailFolderTable != null)
				{
					mailFolderTable = null;
				}
				if (outlookFolder != null)
				{
					outlookFolder.Dispose();
					outlookFolder = null;
				}

				stopTimer = DateTime.Now;
				span = new TimeSpan(stopTimer.Ticks);
			} // finally
		} // ProcessUpdatedItems()

		#region Support Methods

		/// <summary>
		/// Получает таблицу, соответствующую схеме данных конкретной таблицы в базе данных.
		/// </summary>
		/// <param name="conn">Подключение к серверу SqlServerCe.</param>
		/// <param name="tableName">Имя таблицы в базе данных.</param>
		private DataTable GetLocalSchema(SqlCeConnection conn, string tableName)
		{
			string sqlGetSchema = "SELECT * FROM [{0}]";
			sqlGetSchema = string.Format(sqlGetSchema, tableName);
			DataTable dtSchema = new DataTable();
			dtSchema.Locale = System.Globalization.CultureInfo.InvariantCulture;
			using (SqlCeCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = sqlGetSchema;
				using (SqlCeDataAdapter da = new SqlCeDataAdapter(cmd))
				{
					da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
					da.FillSchema(dtSchema, SchemaType.Source);
					return dtSchema;
				}
			} // using(SqlCeCommand)
		} // GetLocalSchema()

		/// <summary>
		/// Удаляет из таблицы служебные (__sys) колонки, остальным колонкам разрешает DBNull.
		/// </summary>
		/// <param name="table">Таблица.</param>
		private DataTable RemoveSysColumnsAndSetAllowDBNull(DataTable table)
		{
			DataColumnCollection dcc = table.Columns;
			for (int cCounter = dcc.Count - 1; cCounter >= 0;cCounter--)
			{
				string colName = dcc[cCounter].ColumnName;
				if (colName.ToLower().StartsWith("__sys"))
				{
					dcc.RemoveAt(cCounter);
				} // if
				else
				{
					dcc[cCounter].AllowDBNull = true;
				} // else
			} // for (int cCounter = dcc.Count - 1; cCounter >= 0; cCounter--)

			return table;
		} // RemoveSysColumnsAndSetAllowDBNull()

		/// <summary>
		/// Получает значение первой колонки результирующего набора запроса с дополнительными параметрами.
		/// </summary>
		/// <param name="conn">Подключение к серверу SqlServerCe.</param>
		/// <param name="columnName">Имя колонки (одна!) для получения результирующего набора.</param>
		/// <param name="tableName">Имя таблицы для запроса.</param>
		/// <param name="filterClause">Выражение для фильтрации результирующего набора.</param>
		/// <param name="parameters">Дополнительные параметры для фильтрации.</param>
		private object GetDbValue(SqlCeConnection conn, string columnName, string tableName,
			string filterClause, params SqlCeParameter[] parameters)
		{
			// Создаем составляющую WHERE выражения, соответственно с тем, какое значение передано
			if (filterClause == null)
			{
				filterClause = "";
			}
			else if (filterClause != string.Empty)
			{
				filterClause = " WHERE " + filterClause;
			} // else

			string sqlGetData = "SELECT {0} FROM [{1}]{2};";
			sqlGetData = string.Format(sqlGetData, columnName, tableName, filterClause);

			using (SqlCeCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = sqlGetData;

				if ((parameters != null) && (parameters.Length > 0))
				{
					cmd.Parameters.AddRange(parameters); // уже предварительно созданные
				}

				ConnectionState conState = conn.State;
				if (conState == ConnectionState.Closed)
				{
					conn.Open();
				} // if

				// Уже возвращаем результат выполнения
				object scalarObject = cmd.ExecuteScalar();

				if (conState == ConnectionState.Closed)
				{
					conn.Close();
				} // if

				return scalarObject;
			} // using(SqlCeCommand cmd)
		} // GetDbValue()

		/// <summary>
		/// Получает таблицу, сформированную по запросу с дополнительными параметрами.
		/// </summary>
		/// <param name="conn">Подключение к серверу SqlServerCe.</param>
		/// <param name="columnNames">Имена колонок для запроса, разделенные запятой.</param>
		/// <param name="tableName">Имя таблицы для получения результирующего набора.</param>
		/// <param name="filterClause">Выражение для фильтрации результирующего набора.</param>
		/// <param name="parameters">Дополнительные параметры для фильтрации.</param>
		private DataTable GetDbData(SqlCeConnection conn, string columnNames, string tableName,
			string filterClause, params SqlCeParameter[] parameters)
		{
			// Назначаем по умолчанию (* - все колонки)
			if (String.IsNullOrEmpty(columnNames))
			{
				columnNames = "*";
			} // if
			
			// Создаем составляющую WHERE выражения, соответственно с тем, какое значение передано
			if (filterClause == null)
			{
				filterClause = "";
			}
			else if (filterClause != string.Empty)
			{
				filterClause = " WHERE " + filterClause;
			} // else

			string sqlGetData = "SELECT {0} FROM [{1}]{2};";
			sqlGetData = string.Format(sqlGetData, columnNames, tableName, filterClause);

			DataTable dtData = new DataTable();
			dtData.Locale = System.Globalization.CultureInfo.InvariantCulture;
			using (SqlCeCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = sqlGetData;

				if (parameters != null)
				{
					cmd.Parameters.AddRange(parameters); // уже предварительно созданные
				}

				using (SqlCeDataAdapter da = new SqlCeDataAdapter(cmd))
				{
					da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
					da.FillSchema(dtData, SchemaType.Source);
					da.Fill(dtData);
					return dtData;
				}
			}
		} // GetDbData()

		/// <summary>
		/// Получает команду на запись или обновление, исходя из структуры таблицы.
		/// </summary>
		///  <param name="conn">Подключение к серверу SqlServerCe.</param>
		/// <param name="table">Таблица данных.</param>
		private SqlCeCommand GetDbCommand(SqlCeConnection conn, DataTable table)
		{
			StringBuilder sbCommand = new StringBuilder();
			foreach (DataColumn dataColumn in table.Columns)
			{
				if (!dataColumn.AutoIncrement)
				{
					if (sbCommand.Length > 0)
					{
						sbCommand.Append(",");
					} // if
					
					sbCommand.Append("[" + dataColumn.ColumnName + "]");
				} // if (!dataColumn.AutoIncrement)
			} // foreach

			sbCommand.Insert(0, "SELECT ");
			sbCommand.Append(" FROM ").Append("[" + table.TableName + "]");
			// -----------------------
			{
				SqlCeCommand sqlCmd = conn.CreateCommand();
				sqlCmd.CommandText = sbCommand.ToString();
				return sqlCmd;
			}
		} // GetDbCommand()

		/// <summary>
		/// Получает список полей-эквивалентов, которые заполнены данными.
		/// </summary>
		/// <param name="table">Таблица с данными.</param>
		/// <param name="equivalenceFields">Имеющиеся в таблице эквивалентные поля.</param>
		private List<string> GetPresentEquivalenceFields(DataTable table, List<string> equivalenceFields)
		{
			List<string> presentFields = new List<string>();

			DataColumnCollection cols = table.Columns;
			foreach (DataColumn colSchema in cols)
			{
				string colName = colSchema.ColumnName.ToLower();
				if (!colName.StartsWith("__sys"))
				{
					if ((equivalenceFields == null) || equivalenceFields.Contains(colSchema.ColumnName))
					{
						presentFields.Add(colSchema.ColumnName);
					}
				}
			}

			// Гарантированно помещаем поля, соответствующие полям первичного ключа
			if (!presentFields.Contains("EntryID"))
			{
				presentFields.Add("EntryID");
			}

			if (!presentFields.Contains("MessageClass"))
			{
				presentFields.Add("MessageClass");
			}

			return presentFields;
		} // GetPresentEquivalenceFields()

		/// <summary>
		/// Получает значение HashCode для элемента.
		/// </summary>
		/// <param name="rs">Результирующий набор данных конкретного элемента Outlook</param>
		/// <param name="rsFields">Полный список полей result set (rs)</param>
		/// <param name="subscriptionItem">Подписка с критериями поиска</param>
		/// <param name="outlookItem">Элемент подписки</param>
		/// <param name="folder">Folder в OL, который содержит проверяемые сообщения</param>
		private int GetItemHashCode(ADODB._Recordset rs, List<string> rsFields, FTMailItem outlookItem, FTSubscriptionItem subscriptionItem,
			FTFolder folder)
		{
			List<string> equivalenceFields = subscriptionItem.Fields;
			if (equivalenceFields == null || equivalenceFields.Count == 0)
			{
				return 0;
			} // if

			StringBuilder values = new StringBuilder();
			foreach (string colName in equivalenceFields)
			{
				try
				{
					// Если это служебное поле или PK синхронизации, то его присутствие ничего не значит
					if (colName == "EntryID" || colName == "MessageClass" || colName == "LastModificationTime" ||
						clientPKColumns.Contains(colName))
					{
						continue;
					}

					object value = null;

					// Если пэкэт содержит значения эквивалентных Outlook-полей, то берем значение напрямую, не перечитывая OL
					if (rsFields.Contains(colName))
					{
						value = rs.Fields[colName].Value;
					} // if
					else
					{
						if (outlookItem == null)
						{
							string longId = Convert.ToString(rs.Fields["EntryID"].Value);
							outlookItem = folder.FindItem(String.Format("EntryID = '{0}'", longId));
						} // if

						if (outlookItem != null)
						{
							bool isControlProperty = outlookItem.GetValue(colName, out value);
							if (!isControlProperty)
							{
								FTCdoConstant cdoConstant =
									FTCdoConstants.GetCdoConstant(colName);
								if (cdoConstant != null)
								{
									value = outlookItem.GetValue(cdoConstant);
								} // if
								else
								{
									// If a property has not been initialized, Find returns Nothing. 
									// To initialize a property, use Add. 
									IRDOUserProperties itemProps = outlookItem.UserProperties;
									IRDOUserProperty prop = itemProps.Find(colName, true);
									if (prop != null)
									{
										value = prop.Value;
									} // if
								} // else
							} // if
						} // if
					} // else

					if (value == null || value == DBNull.Value)
					{
						value = "";
					} // if

					values.Append(value.ToString()).Append("|");
				}
				catch (Exception)
				{
				}
			} // foreach

			int result = 0;

			if (values.Length != 0)
			{
				result = values.ToString().GetHashCode();
			}

			return result;
		} // GetItemHashCode()
		/// <summary>
		/// Получает значение HashCode для элемента, прочитанного без результирующего набора.
		/// </summary>
		internal int GetItemHashCode(FTMailItem outlookItem, FTSubscriptionItem subscriptionItem)
		{
			return GetItemHashCode(null, new List<string>(), outlookItem, subscriptionItem, null);
		}
		#endregion Support Methods
	} // class FTChangeTracking
}
