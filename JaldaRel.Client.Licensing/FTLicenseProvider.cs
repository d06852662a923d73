/*
 * Reads a licence either from the admin database or from a binary-serialized file, and computes
 * checksums over licence and device fields. GetLicDb opens one connection, reads the row with
 * EntryID 1 into an FTLicense and, only when that row exists, runs two count queries on the same
 * connection to fill LicCountDb and DevicesCount. GetDBNames pulls the server and database names
 * out of a connection string. Calccrc and calccrcDevice both pass their fields to the private crc
 * helper, so field order and formatting decide the checksum.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using JaldaRel.Data;

namespace JaldaRel.Client.Licensing
{
    // Reads licences (the licence row of the admin database, a licence file) and computes their CRCs with FTCrypt.calccrc.
    public class FTLicenseProvider
    {
        // The licence is the row EntryID = 1 of ftdraranialicense; null when there is none.
        // LicCountDb counts the rows of ftdraranialicense, DevicesCount the devices registered for the licence.
        public FTLicense GetLicDb(ConnectionStringSettings adminConn, string mainDBConnectionString, string webServiceUrl)
        {
            FTLicense license = null;
            using (FTDbConnection connection = new FTDbConnection(adminConn))
            {
                connection.Open();
                using (FTDbCommand command = connection.CreateCommand("SELECT EntryID, Type, LicCount, LicCountUsed, StartTime, Duration, MinVersion, MaxVersion, SupportEndDate, MaxWorkedVersion, OrderNo, ServerGuid, ServerName, DbName, IsWebServiceDB, CRC FROM ftdraranialicense WHERE EntryID = @EntryID"))
                {
                    command.AddParameter("@EntryID", DbType.Int32, (object)1);
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // Only one row is read; when none matches, license stays null and the
                        // count queries below are skipped.
                        if (reader.Read())
                        {
                            license = new FTLicense();
                            license.EntryID = Convert.ToInt32(reader["EntryID"]);
                            // The stored integer is cast straight to the enum, so a value with no
                            // matching member still converts without error.
                            license.Type = (FTLicense.LicenseType)Convert.ToInt32(reader["Type"]);
                            license.LicCount = Convert.ToInt32(reader["LicCount"]);
                            license.LicCountUsed = Convert.ToInt32(reader["LicCountUsed"]);
                            license.StartTime = Convert.ToDateTime(reader["StartTime"]);
                            license.Duration = Convert.ToInt32(reader["Duration"]);
                            // Text and binary columns use as, which yields null for a database
                            // NULL, while the Convert calls for numbers, dates and the flag throw
                            // on a NULL.
                            license.MinVersion = reader["MinVersion"] as string;
                            license.MaxVersion = reader["MaxVersion"] as string;
                            license.SupportEndDate = Convert.ToDateTime(reader["SupportEndDate"]);
                            license.MaxWorkedVersion = reader["MaxWorkedVersion"] as string;
                            license.OrderNo = reader["OrderNo"] as string;
                            license.ServerGuid = reader["ServerGuid"] as string;
                            license.ServerName = reader["ServerName"] as string;
                            license.DbName = reader["DbName"] as string;
                            license.IsWebServiceDB = Convert.ToBoolean(reader["IsWebServiceDB"]);
                            license.CRC = reader["CRC"] as byte[];
                        }
                    }
                }
                // Returning inside the using block still disposes the connection.
                if (license == null)
                    return null;
                using (FTDbCommand command = connection.CreateCommand("SELECT COUNT(*) FROM ftdraranialicense"))
                {
                    // Convert.ToInt32 accepts whatever numeric type the provider returns for
                    // COUNT(*).
                    license.LicCountDb = Convert.ToInt32(command.ExecuteScalar());
                }
                using (FTDbCommand command = connection.CreateCommand("SELECT COUNT(*) FROM ftdraraniadevices WHERE LicenseID = @LicenseID"))
                {
                    command.AddParameter("@LicenseID", DbType.Int32, (object)license.EntryID);
                    license.DevicesCount = Convert.ToInt32(command.ExecuteScalar());
                }
            }
            return license;
        }

        // Server and database named by the main database's connection string.
        public void GetDBNames(string mainDBConnectionString, ref string serverName, ref string dbName)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = mainDBConnectionString;
            object value;
            // Server is tried before Data Source, and when neither key exists the ref argument
            // keeps the caller's value; for example "Data Source=db1;Initial Catalog=Sales" sets
            // serverName to db1 and dbName to Sales.
            if (builder.TryGetValue("Server", out value) || builder.TryGetValue("Data Source", out value))
                serverName = Convert.ToString(value);
            if (builder.TryGetValue("Database", out value) || builder.TryGetValue("Initial Catalog", out value))
                dbName = Convert.ToString(value);
        }

        public FTLicense GetLicFile(string path)
        {
            // A missing file or a stream that does not deserialize to an FTLicense raises an
            // exception to the caller.
            using (Stream stream = File.OpenRead(path))
            {
                return (FTLicense)new BinaryFormatter().Deserialize(stream);
            }
        }

        // Over the fields a licence keeps in the database and in its file; not over ID (the MAC),
        // SubscriptionName or the counts read from the database (LicCountDb, DevicesCount).
        public static byte[] Calccrc(FTLicense license)
        {
            // Argument order is part of the checksum text, so reordering these fields changes
            // every computed CRC.
            return crc((int)license.Type, license.LicCount, license.LicCountUsed, license.StartTime, license.Duration, license.MinVersion, license.MaxVersion,
                license.SupportEndDate, license.MaxWorkedVersion, license.OrderNo, license.ServerName, license.DbName, license.IsWebServiceDB, license.AppGuid);
        }

        public static byte[] calccrcDevice(string licenseID, string macAddress, DateTime firstAccess)
        {
            return crc(licenseID, macAddress, firstAccess);
        }

        private static byte[] crc(params object[] fields)
        {
            StringBuilder text = new StringBuilder();
            foreach (object field in fields)
            {
                // Dates use a fixed invariant pattern to whole seconds, so milliseconds and the
                // machine's culture never alter the text; other values use invariant formatting,
                // where a bool gives True or False and null gives an empty field.
                if (field is DateTime)
                    text.Append(((DateTime)field).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                else
                    text.Append(Convert.ToString(field, CultureInfo.InvariantCulture));
                // A separator follows every field, including the last, so ("a", "bc") gives
                // "a|bc|" and ("ab", "c") gives "ab|c|", and the two hash differently.
                text.Append('|');
            }
            return FTCrypt.calccrc(Encoding.UTF8.GetBytes(text.ToString()));
        }
    }
}
