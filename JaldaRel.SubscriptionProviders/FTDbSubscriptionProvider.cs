using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using JaldaRel.Configuration;
using JaldaRel.Data;
using JaldaRel.Interfaces.Subscriptions;

namespace JaldaRel.SubscriptionProviders
{
    /// <summary>
    ///     Implementation of the <see cref="JaldaRel.Interfaces.Subscriptions.IFTSubscriptionProvider" />
    ///     contract for database connections.
    /// </summary>
    public class FTDbSubscriptionProvider : IFTSubscriptionProvider
    {
        #region [ FTFileType enum ]

        private enum FTFileType
        {
            Subscription = 1,
            Mapping = 2,
            SubscriptionSchema = 3,
            MappingSchema = 4
        }

        #endregion
        #region [ properties ]

        private FTDbConnection connection;

        public FTDbConnection Connection
        {
            get
            {
                if (connection == null)
                {
                    connection = new FTDbConnection(FTSettingsEx.DefaultConnectionName);
                }
                return connection;
            }
            set
            {
                connection = value;
            }
        }
        private readonly string tableName = "ftDraraNiaSubscriptions";

        #endregion

        /// <summary>
        ///     Initializes a new instance <see cref="FTDbSubscriptionProvider" />.
        /// </summary>
        public FTDbSubscriptionProvider() { }

        #region IFTSubscriptionProvider Member

        /// <summary>
        ///     Does not release anything; the connection stays open for reuse.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        ///     Read list of the subscription files.
        /// </summary>
        /// <param name="folder">Base folder for reading subscription files.</param>
        /// <returns>Returns the list of the subscription names.</returns>
        public string[] ReadSubscriptionList(string folder)
        {
            return ReadItems(FTFileType.Subscription);
        }

        /// <summary>
        ///     Read all bytes from the subscription file.
        /// </summary>
        /// <param name="name">Name of the subscription.</param>
        /// <returns>Returns the array of bytes read from the file.</returns>
        public byte[] ReadSubscription(string name)
        {            
            return ReadItem(FTFileType.Subscription, name);
        }

        /// <summary>
        ///     Read all bytes from the subscription XML Schema file.
        /// </summary>
        /// <param name="name">Name of the subscription schema.</param>
        /// <returns>Returns the array of bytes read from the file.</returns>
        public byte[] ReadSubscriptionXmlSchema(string name)
        {
            return ReadItem(FTFileType.SubscriptionSchema, name);
        }

        /// <summary>
        ///     Write all bytes to the subscritpion file.
        /// </summary>
        /// <param name="name">File to write.</param>
        /// <param name="subscription">Byte array to write to the file.</param>
        public void WriteSubscription(string name, byte[] subscription)
        {
            WriteItem(FTFileType.Subscription, name, subscription);
        }

        /// <summary>
        ///     Read list of the mapping files.
        /// </summary>
        /// <param name="folder">Base folder for reading mapping files.</param>
        /// <returns>Returns the list of the mapping names.</returns>
        public string[] ReadMappingList(string folder)
        {
            return ReadItems(FTFileType.Mapping);
        }

        /// <summary>
        ///     Read all bytes from the mapping file.
        /// </summary>
        /// <param name="name">Name of the mapping.</param>
        /// <returns>Returns the array of bytes read from the file.</returns>
        public byte[] ReadMapping(string name)
        {
            return ReadItem(FTFileType.Mapping, name);
        }

        /// <summary>
        ///     Read all bytes from the mapping XML Schema file.
        /// </summary>
        /// <param name="name">Name of the mapping schema.</param>
        /// <returns>Returns the array of bytes read from the file.</returns>
        public byte[] ReadMappingXmlSchema(string name)
        {
            return ReadItem(FTFileType.MappingSchema, name);
        }

        /// <summary>
        ///     Write all bytes to the mapping file.
        /// </summary>
        /// <param name="name">File to write.</param>
        /// <param name="mapping">Byte array to write to the file.</param>
        public void WriteMapping(string name, byte[] mapping)
        {
            WriteItem(FTFileType.Mapping, name, mapping);
        }

        #endregion

        #region [ database operations ]

        /// <summary>
        ///     Read file from the database.
        /// </summary>
        /// <param name="type">Type of saved items.<see cref="FTFileType"/></param>
        /// <param name="name">Name of the file.</param>
        /// <returns>Returns the content of the file as an array of bytes.</returns>
        private byte[] ReadItem(FTFileType type, string name)
        {
            string sql = string.Format("SELECT FileContent FROM {0} WHERE FileType = @FileType AND FileName = @FileName", tableName);
            var oldState = Connection.State;
            try
            {
                if (oldState == ConnectionState.Closed)
                    Connection.Open();
                using (var command = Connection.CreateCommand(sql))
                {
                    command.AddParameter("@FileType", DbType.Int32, type);
                    command.AddParameter("@FileName", DbType.String, name);

                    object blob = command.ExecuteScalar();
                    if (blob == null || blob == DBNull.Value)
                        return null;
                    return (byte[])blob;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (oldState == ConnectionState.Closed)
                    Connection.Close();
            }
        }

        /// <summary>
        ///     Read the items file names from the database.
        /// </summary>
        /// <param name="type">Type of saved items.<see cref="FTFileType"/></param>
        /// <returns>Returns the list of the file names.</returns>
        private string[] ReadItems(FTFileType type)
        {            
            string sql = string.Format("SELECT FileName FROM {0} WHERE FileType = @FileType", tableName);
            var oldState = Connection.State;
            try
            {
                if (oldState == ConnectionState.Closed)
                    Connection.Open();
                using (var command = Connection.CreateCommand(sql))
                {
                    command.AddParameter("@FileType", DbType.Int32, type);

                    List<string> fileNames = new List<string>();
                    using (DbDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            fileNames.Add(dataReader.GetString(0));
                        }
                    }

                    return fileNames.ToArray();
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (oldState == ConnectionState.Closed)
                    Connection.Close();
            }
        }

        /// <summary>
        ///     Write the item file to the database.
        /// </summary>
        /// <param name="type">Type of saved file. See <see cref="FTFileType"/> enumeration.</param>
        /// <param name="name">Name of the file.</param>
        /// <param name="content">New content of the file.</param>
        private void WriteItem(FTFileType type, string name, byte[] content)
        {
            string sql = string.Format("SELECT FileType, FileName, FileContent FROM {0} WHERE FileType = @FileType AND FileName = @FileName", tableName);
            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Parameters.Add(Connection.CreateDbParameter("@FileType", DbType.Int32, type));
                    command.Parameters.Add(Connection.CreateDbParameter("@FileName", DbType.String, name));

                    using (DbDataAdapter adapter = Connection.CreateDataAdapter(command))
                    {
                        adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                        DataTable table = new DataTable();
                        adapter.Fill(table);
                        adapter.SelectCommand = null;

                        if (table.Rows.Count == 0)
                        {
                            DataRow tableRow = table.NewRow();
                            tableRow["FileType"] = (int)type;
                            tableRow["FileName"] = name;
                            tableRow["FileContent"] = content;
                            table.Rows.Add(tableRow);
                            sql = string.Format("INSERT INTO {0} (FileType, FileName, FileContent) VALUES (@FileType, @FileName, @FileContent)", tableName);
                            command.CommandText = sql;
                            adapter.InsertCommand = command;
                        }
                        else
                        {
                            DataRow tableRow = table.Rows[0];
                            tableRow["FileContent"] = content;
                            sql = string.Format("UPDATE {0} SET FileContent = @FileContent WHERE FileType = @FileType AND FileName = @FileName", tableName);
                            command.CommandText = sql;
                            adapter.UpdateCommand = command;
                        }
                                                
                        command.Parameters.Add(Connection.CreateDbParameter("@FileContent", DbType.Binary, content));
                        adapter.Update(table);
                    }
                }
            }
            catch
            {
                throw;
            }
        }
        #endregion
    }
}
