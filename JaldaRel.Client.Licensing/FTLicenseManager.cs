/*
 * Checks and issues licenses of several types by validating a license object's CRC, time window,
 * version range and device count, then either recording the requesting machine's MAC address in a
 * devices table or writing the license to a binary file under the application configuration
 * folder. The public Is and Issue methods call isValid, which chains CompareCRC, CompareDate and
 * CompareVersions, and CompareVersions may call CompareSupportEndDate, which can store a new
 * MaxWorkedVersion through setCRC. After validation, newLicenseDb looks up the MAC. A known device
 * is checked against its stored device CRC and its access details are updated, while an unknown
 * one is added by addLicense if seats remain, inserting the device and rewriting the license row's
 * CRC and used count in one transaction. IsStandardCorporate and CompareSupportEndDate use the
 * connection settings given at construction, while IssueLicenseDb and IsProfessionalCorporate pass
 * on the settings given to each call.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using System.Data.Common;
using System.Data;
using JaldaRel.Data;
using JaldaRel.Subscriptions;
using System.Net.NetworkInformation;
using JaldaRel.Client.Licensing;
using System.Configuration;

namespace JaldaRel.Client.Licensing
{
  public class FTLicenseManager
  {

    #region Variables
    /// <summary>
    /// When true, file paths are skipped: the Is methods go straight to the database check and
    /// IssueLicenseDb writes no license file.
    /// </summary>
    bool isWebService;
    /// <summary>
    /// Read by CompareSupportEndDate and IsStandardCorporate; IssueLicenseDb and
    /// IsProfessionalCorporate have a parameter of the same name that hides this field.
    /// </summary>
    ConnectionStringSettings connectionSettings;
    #endregion Variables

    #region Contructor
    public FTLicenseManager(bool isWebService, ConnectionStringSettings connectionSettings)
    {
      this.isWebService = isWebService;
      this.connectionSettings = connectionSettings;
    }
    #endregion Contructor

    #region Functions

    #region Public

    /// <summary>
    /// Validates the license, registers the device through newLicenseDb and, for non web service
    /// callers, also writes the license file. Returns the license type on success and Expired when
    /// validation or registration fails. Returns Undefined if anything throws; newLicenseDb
    /// rethrows its database errors, so they end here too.
    /// </summary>
    public FTLicense.LicenseType IssueLicenseDb(ConnectionStringSettings connectionSettings, string connectionStringMainDB, FTLicense license, byte[] macAddress, string compName, string subscriptionDescription, string subscriptionName, string currentVersion, string clientID, string clientIPAddress)
    {
      FTLicense.LicenseType retVal = FTLicense.LicenseType.Undefined;
      try
      {
        // Passing false as isFile makes isValid demand LicCountDb == 2 and lets
        // CompareSupportEndDate write a new MaxWorkedVersion to the database.
        if (this.isValid(license, currentVersion, false))
        {
          if (this.newLicenseDb(license, connectionSettings, macAddress, compName, clientID, currentVersion, clientIPAddress))
          {
            if (isWebService)
            {
              retVal = license.Type;
            }
            else
            {
              // ServerName and DbName are changed before the CRC is recomputed, so the written
              // file carries a CRC calculated over the current field values, which IsFileValid
              // later recomputes and compares.
              if (license.Type == FTLicense.LicenseType.StandardCorporate)
              {
                license.ServerName = subscriptionDescription;
                license.DbName = subscriptionName;
                license.CRC = FTLicenseProvider.Calccrc(license);
              }
              // If the file can't be written, retVal stays Undefined even though the device row
              // was already registered.
              if (this.CreateLicFile(license, subscriptionName))
              {
                retVal = license.Type;
              }
            }
          }
          else
          {
            retVal = FTLicense.LicenseType.Expired;
          }
        }
        else
        {
          retVal = FTLicense.LicenseType.Expired;
        }
        license = null;
      }
      catch (Exception ex)
      {
        JaldaRel.Log.FTLog.Error(Properties.Resources.msgLicenseCorrupted + ex.Message, "FTLicenseManager", "IssueLicense()");
        retVal = FTLicense.LicenseType.Undefined;
      }
      return retVal;
    }

    /// <summary>
    /// Returns Undefined at once when both subscription strings are null or empty. Outside web
    /// service mode the subscription's license file only has to exist; its contents are not read
    /// here, and the passed license object is what gets validated. Returns Expired when validation
    /// fails and Undefined when the file is missing or registration is refused; exceptions are
    /// logged and rethrown with the same message and inner exception.
    /// </summary>
    public FTLicense.LicenseType IsStandardCorporate(ConnectionStringSettings connectionString, string mainDBConnectionString, FTLicense license, byte[] macAddress, string compName, string subscriptionDescription, string subscriptionName, string currentVersion, string clientID, string clientIPAddress)
    {
      FTLicense.LicenseType retVal = FTLicense.LicenseType.Undefined;
      try
      {
        if (String.IsNullOrEmpty(subscriptionDescription) && String.IsNullOrEmpty(subscriptionName))
        {
          return FTLicense.LicenseType.Undefined;
        }
        string License = String.Empty;
        if (!isWebService)
        {
          License = GeStandCorporateLicensePath(subscriptionDescription, subscriptionName);
        }
        // In web service mode License stays empty, File.Exists returns false for it, and the
        // isWebService term alone lets the check pass.
        if (File.Exists(License) || isWebService)
        {
          if (this.isValid(license, currentVersion, false))
          {
            if (this.newLicenseDb(license, connectionSettings, macAddress, compName, clientID, currentVersion, clientIPAddress))
            {
              retVal = FTLicense.LicenseType.StandardCorporate;
            }
          }
          else
          {
            return FTLicense.LicenseType.Expired;
          }
          license = null;
        }
      }
      catch (Exception ex)
      {
        JaldaRel.Log.FTLog.Error(ex.Message, "FTLicenseManager", "IsStandardCorporate()");
        throw new Exception(ex.Message, ex.InnerException);
      }
      return retVal;
    }

    /// <summary>
    /// Purely file based: the private license file is loaded and verified by IsFileValid, with no
    /// database access. Returns Undefined when no file exists or an error is logged, and Expired
    /// when the file fails any check.
    /// </summary>
    public FTLicense.LicenseType IsProfessionalPrivate(string currentVersion)
    {
      FTLicense.LicenseType retVal = FTLicense.LicenseType.Undefined;
      try
      {
        string License = this.GetProfPrivateLicensePath();
        if (File.Exists(License))
        {
          if (this.IsFileValid(License, currentVersion))
          {
            retVal = FTLicense.LicenseType.ProfessionalPrivate;
          }
          else
          {
            return FTLicense.LicenseType.Expired;
          }
        }
      }
      catch (Exception ex)
      {
        JaldaRel.Log.FTLog.Error(ex.Message, "FTLicenseManager", "IsProfessionalPrivate()");
      }
      return retVal;
    }

    /// <summary>
    /// Same flow as IsStandardCorporate but with the fixed professional corporate path; here
    /// exceptions are only logged, so failures return Undefined instead of propagating.
    /// </summary>
    public FTLicense.LicenseType IsProfessionalCorporate(ConnectionStringSettings connectionSettings, FTLicense license, byte[] macAddress, string compName, string currentVersion, string clientID, string clientIPAddress)
    {
      FTLicense.LicenseType retVal = FTLicense.LicenseType.Undefined;
      try
      {
        string License = String.Empty;
        if (!isWebService)
        {
          License = this.GetProfCorporateLicensePath();
        }
        if (File.Exists(License) || isWebService)
        {
          if (this.isValid(license, currentVersion, false))
          {
            if (this.newLicenseDb(license, connectionSettings, macAddress, compName, clientID, currentVersion, clientIPAddress))
            {
              retVal = FTLicense.LicenseType.ProfessionalCorporate;
            }
          }
          else
          {
            return FTLicense.LicenseType.Expired;
          }
          license = null;
        }
        if (retVal == FTLicense.LicenseType.ProfessionalCorporate)
        {
          return retVal;
        }
      }
      catch (Exception ex)
      {
        JaldaRel.Log.FTLog.Error(ex.Message, "FTLicenseManager", "IsProfessionalCorporate()");
      }
      return retVal;
    }

    /// <summary>
    /// The description is preferred and the name is the fallback, and every character invalid in a
    /// file name becomes '_'. Example: description "Sales/EU" gives "Sales_EU.2dblic". If both
    /// strings are null, res is null and the Replace call throws.
    /// </summary>
    public string CombineFileName(string subscriptionDescription, string subscriptionName)
    {
      if (string.IsNullOrEmpty(subscriptionDescription))
      {
        subscriptionDescription = subscriptionName;
      }
      string res = subscriptionDescription;
      char[] invalids = System.IO.Path.GetInvalidFileNameChars();
      foreach (char invalid in invalids)
      {
        res = res.Replace(invalid, '_');
      }
      res = res + ".2dblic";
      return res;
    }

    /// <summary>
    /// The license type picks the target path. Expired, Undefined and Server give no path and
    /// return false. An unknown type throws, is logged, and returns false. An existing file is
    /// overwritten (FileMode.Create) with the BinaryFormatter serialization of the license.
    /// </summary>
    public bool CreateLicFile(FTLicense license, string subscriptionName)
    {
      bool retVal = false;
      try
      {
        string path = String.Empty;
        switch (license.Type)
        {
          case FTLicense.LicenseType.Expired:
          case FTLicense.LicenseType.Undefined:
          case FTLicense.LicenseType.Server:
            break;
          case FTLicense.LicenseType.ProfessionalCorporate:
            // For professional corporate licenses the subscription name is stored in the license
            // object before it is serialized.
            license.SubscriptionName = subscriptionName;
            path = GetProfCorporateLicensePath();
            break;
          case FTLicense.LicenseType.ProfessionalPrivate:
            path = GetProfPrivateLicensePath();
            break;
          case FTLicense.LicenseType.StandardCorporate:
            // The standard corporate file name comes from ServerName and DbName, which
            // IssueLicenseDb fills in just before calling this.
            path = GeStandCorporateLicensePath(license.ServerName, license.DbName);
            break;
          default:
            throw new Exception(Properties.Resources.msgBadLicenseType);
        }
        if (String.IsNullOrEmpty(path))
        {
          return false;
        }
        System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
        // The License folder is created on first use so File.Open does not fail on a missing
        // directory.
        if (!System.IO.Directory.Exists(fileInfo.DirectoryName))
        {
          System.IO.Directory.CreateDirectory(fileInfo.DirectoryName);
        }
        using (Stream stream = System.IO.File.Open(path, FileMode.Create))
        {
          if (System.IO.File.Exists(path))
          {
            BinaryFormatter objBinaryFormatter = new BinaryFormatter();
            objBinaryFormatter.Serialize(stream, license);
            retVal = true;
            objBinaryFormatter = null;
          }
          else
          {
            throw new Exception(Properties.Resources.msgCantCreate);
          }
          stream.Close();
        }
      }
      catch (Exception ex)
      {
        JaldaRel.Log.FTLog.Error(ex.Message, "FTLicenseManager", "createLicFile()");
      }
      return retVal;
    }

    /// <summary>
    /// Returns true when the MAC is already registered with a matching device CRC, updating its
    /// access record, or when a new device row is added within the seat limit. Returns false on a
    /// CRC mismatch or when no seats remain. A null MAC and any database error are logged and
    /// rethrown as msgCantIssueLicense, without the original message.
    /// </summary>
    private bool newLicenseDb(FTLicense license, ConnectionStringSettings connectionSettings, byte[] macAddr, string compName, string clientID, string currentVersion, string clientIPAddress)
    {
      bool retVal = false;
      int licenseID = -1;
      byte[] mac = null;
      DateTime firstAccess = DateTime.Now;
      byte[] crcDevice = null;
      string query = String.Empty;

      try
      {
        mac = macAddr;
        if (mac == null)
        {
          throw new Exception(Properties.Resources.msgCantGetMac);
        }

        using (FTDbConnection connectionInfo = new FTDbConnection(connectionSettings))
        {
          if (connectionInfo.State != ConnectionState.Open)
          {
            connectionInfo.Open();
          }

          // Check DB MAC
          if (connectionInfo.DbClient == FTDbClient.MySql)
          {
            // For MySQL the MAC column is compared with HEX(@MACAddress), meaning it holds the hex
            // text of the bytes; other clients compare the binary value directly. addLicense
            // inserts in the same form, so the lookup and insert queries must change together.
            query = "SELECT LicenseID, FirstAccess, CRC FROM ftdraraniadevices WHERE MACAddress = HEX(@MACAddress)";
          }
          else
          {
            query = "SELECT LicenseID, FirstAccess, CRC FROM ftdraraniadevices WHERE MACAddress = @MACAddress";
          }
          using (FTDbCommand checkMacCmd = connectionInfo.CreateCommand(query))
          {
            checkMacCmd.AddParameter("@MACAddress", DbType.Binary, mac.Length, mac);
            using (DbDataReader checkMacCmdReader = checkMacCmd.ExecuteReader())
            {
              if (checkMacCmdReader.Read())
              {
                licenseID = checkMacCmdReader.GetInt32(0);
                firstAccess = checkMacCmdReader.GetDateTime(1);
                //try to read CRC
                byte[] b = new byte[255];
                // At most 255 bytes of the CRC column are read. GetBytes returns how many were
                // actually copied, and crcDevice is trimmed to that count; for example, a 16-byte
                // stored CRC gives l = 16.
                long l = checkMacCmdReader.GetBytes(2, 0, b, 0, 255);
                crcDevice = new byte[l];
                Buffer.BlockCopy(b, 0, crcDevice, 0, (int)l);

                // The device CRC is recomputed from the license id text, the dash-separated MAC
                // string and the stored FirstAccess. It matches only if FirstAccess reads back
                // exactly as addLicense computed it, and on a mismatch retVal stays false. The
                // reader is closed next because the same connection is reused for the update
                // command.
                byte[] crc = FTLicenseProvider.calccrcDevice(licenseID.ToString(), GetMacAddressString(mac), firstAccess);
                if (CompareCRC(crc, crcDevice))
                {
                  //update device access info
                  try { checkMacCmdReader.Close(); }
                  catch { }
                  try
                  {
                    using (FTDbCommand updateMacCmd = connectionInfo.CreateCommand(String.Empty))
                    {
                      if (connectionInfo.DbClient == FTDbClient.MySql)
                      {
                        updateMacCmd.CommandText = "UPDATE ftdraraniadevices SET ComputerName = @CompName, LastAccess = @LastAccess, LastClientID = @LastClientID, LastWorkedVersion = @LastWorkedVersion, IPAddress = @IPAddress WHERE MACAddress = HEX(@MACAddress)";
                      }
                      else
                      {
                        updateMacCmd.CommandText = "UPDATE ftdraraniadevices SET ComputerName = @CompName, LastAccess = @LastAccess, LastClientID = @LastClientID, LastWorkedVersion = @LastWorkedVersion, IPAddress = @IPAddress WHERE MACAddress = @MACAddress";
                      }
                      updateMacCmd.AddParameter("@CompName", DbType.String, compName.Length, compName);
                      // LastAccess is sent as UTC text in "yyyy-MM-dd HH:mm:ss" form under
                      // DbType.DateTime.
                      updateMacCmd.AddParameter("@LastAccess", DbType.DateTime, 20, DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                      updateMacCmd.AddParameter("@MACAddress", DbType.Binary, mac.Length, mac);
                      updateMacCmd.AddParameter("@LastWorkedVersion", DbType.String, currentVersion.Length, currentVersion);
                      // clientID must be a GUID string, stored as its 16 raw bytes. A malformed
                      // value makes new Guid throw, and that error, like a null compName or
                      // version, is caught and logged below.
                      updateMacCmd.AddParameter("@LastClientID", DbType.Binary, 16, new Guid(clientID).ToByteArray());
                      updateMacCmd.AddParameter("@IPAddress", DbType.String, clientIPAddress.Length, clientIPAddress);
                      updateMacCmd.ExecuteNonQuery();
                    }
                  }
                  catch (Exception exUpdate)
                  {
                    Log.FTLog.Error(exUpdate.Message, "FTClientLicenseManager", "newLicenseDb()");
                    retVal = false;
                  }
                  retVal = true;
                }
              }
              else
              {
                try { checkMacCmdReader.Close(); }
                catch { }

                // A LicCount of -1 means unlimited seats. Otherwise a new device is accepted only
                // while LicCountUsed < LicCount. Example: LicCount 5 and LicCountUsed 4 lets
                // addLicense raise it to 5, and the next unknown device is refused.
                if ((license.LicCountUsed < license.LicCount) || (license.LicCount == -1))
                {
                  if (this.addLicense(license, mac, connectionInfo, compName, clientID, currentVersion, clientIPAddress))
                  {
                    retVal = true;
                  }
                }
              }
            }
          }
          // The connection is closed explicitly here, and any error from closing is ignored;
          // disposal by the using block follows.
          try
          {
            if (connectionInfo.State == ConnectionState.Open)
              connectionInfo.Close();
          }
          catch
          { }
        }
      }
      catch (Exception ex)
      {
        JaldaRel.Log.FTLog.Error(ex.Message, "FTLicenseManager", "IssueLicense()");
        throw new Exception(Properties.Resources.msgCantIssueLicense);
      }
      return retVal;
    }

    /// <summary>
    /// Adds the device row and updates the license row in one transaction. LicCountUsed is raised
    /// in memory first so setCRC writes the new count and computes the license CRC over it. On any
    /// failure inside the transaction the count is lowered again, the transaction is rolled back,
    /// and false is returned. Errors outside it, such as BeginTransaction failing, are rethrown as
    /// "Cannot issue license.".
    /// </summary>
    private bool addLicense(FTLicense license, byte[] mac, FTDbConnection sqlConn, string compName, string clientID, string currentVersion, string clientIPAddress)
    {
      bool retVal = false;
      string query = string.Empty;
      try
      {
        if (sqlConn.DbClient == FTDbClient.MySql)
        {
          // LicenseID is always 1, matching the "1" passed to calccrcDevice and EntryID = 1 in
          // setCRC. The trailing SELECT returns the affected row count for ExecuteScalar.
          query = "INSERT INTO ftdraraniadevices (LicenseID, MACAddress, FirstAccess, CRC, ComputerName, LastClientID, LastWorkedVersion, IPAddress) VALUES(1, HEX(@MACAddress), @FirstAccess, @CRC, @CompName, @LastClientID, @LastWorkedVersion, @IPAddress); SELECT row_count();";
        }
        else
        {
          query = "INSERT INTO ftdraraniadevices (LicenseID, MACAddress, FirstAccess, CRC, ComputerName, LastClientID, LastWorkedVersion, IPAddress) VALUES(1, @MACAddress, @FirstAccess, @CRC, @CompName, @LastClientID, @LastWorkedVersion, @IPAddress); SELECT @@rowcount";
        }
        DateTime firstAccess = DateTime.Now.ToUniversalTime();
        // The time is taken in UTC and cut to whole minutes so the text stored as "yyyy-MM-dd
        // HH:mm:ss" equals the value the CRC is computed from. Example: 14:37:52.481 becomes
        // 14:37:00.
        firstAccess = new DateTime(firstAccess.Year, firstAccess.Month, firstAccess.Day, firstAccess.Hour, firstAccess.Minute, 0);
        using (DbTransaction trans = sqlConn.BeginTransaction())
        {
          try
          {
            // set up licence count used
            license.LicCountUsed++;
            using (FTDbCommand insertCmd = sqlConn.CreateCommand(query))
            {
              insertCmd.Transaction = trans;
              insertCmd.AddParameter("@CompName", DbType.String, compName.Length, compName);
              insertCmd.AddParameter("@LastWorkedVersion", DbType.String, currentVersion.Length, currentVersion);
              insertCmd.AddParameter("@LastClientID", DbType.Binary, 16, new Guid(clientID).ToByteArray());
              insertCmd.AddParameter("@MACAddress", DbType.Binary, mac.Length, mac);
              insertCmd.AddParameter("@FirstAccess", DbType.DateTime, firstAccess.ToString("yyyy-MM-dd HH:mm:ss"));
              byte[] crcDevice = FTLicenseProvider.calccrcDevice("1", GetMacAddressString(mac), firstAccess);
              insertCmd.AddParameter("@CRC", DbType.Binary, crcDevice.Length, crcDevice);
              insertCmd.AddParameter("@IPAddress", DbType.String, clientIPAddress.Length, clientIPAddress);
              object retValCount = insertCmd.ExecuteScalar();
              int count = Convert.ToInt32(retValCount);
              // Zero affected rows counts as failure and goes to the rollback path.
              if (count <= 0)
              {
                throw new Exception("Can't insert.");
              }
            }

            // setCRC joins the same transaction, so if the license row update fails, the device
            // insert is undone too.
            this.setCRC(trans, sqlConn, license);
            trans.Commit();

            Log.FTLog.Information(string.Format(Properties.Resources.msgLicenseIssued, clientIPAddress));
            retVal = true;
          }
          catch (Exception exTrans)
          {
            Log.FTLog.Error(exTrans.Message, "FTLicenseManager", "NewLicense.Transaction()");
            // roll back licence count used
            license.LicCountUsed--;
            trans.Rollback();
          }
        }
      }
      catch (Exception ex)
      {
        Log.FTLog.Error(ex.Message, "FTLicenseManager", "NewLicense()");
        throw new Exception("Cannot issue license.");
      }
      return retVal;
    }

    /// <summary>
    /// Recomputes the license CRC after the caller has changed LicCountUsed or MaxWorkedVersion,
    /// then writes the CRC, MaxWorkedVersion and LicCountUsed to the single license row, EntryID 1.
    /// The connection must already be open, and sqlTrans may be null to run outside a transaction.
    /// If no row is updated it throws, and every error is logged and rethrown with only its
    /// message.
    /// </summary>
    private void setCRC(DbTransaction sqlTrans, FTDbConnection sqlConn, FTLicense license)
    {
      string query = string.Empty;
      try
      {
        if (sqlConn.State != ConnectionState.Open)
        {
          throw new Exception("Connection is closed.");
        }
        byte[] crc = FTLicenseProvider.Calccrc(license);
        string maxWorkedVersion = license.MaxWorkedVersion.ToString();
        if (sqlConn.DbClient == FTDbClient.MySql)
        {
          query = "UPDATE ftdraranialicense SET CRC = @CRC, MaxWorkedVersion = @MaxWorkedVersion, LicCountUsed = @LicCountUsed WHERE EntryID = 1; SELECT row_count();";
        }
        else
        {
          query = "UPDATE ftdraranialicense SET CRC = @CRC, MaxWorkedVersion = @MaxWorkedVersion, LicCountUsed = @LicCountUsed WHERE EntryID = 1; SELECT @@rowcount";
        }

        using (FTDbCommand updateCmd = sqlConn.CreateCommand(query))
        {
          if (sqlTrans != null)
          {
            updateCmd.Transaction = sqlTrans;
          }
          updateCmd.AddParameter("@CRC", DbType.Binary, crc.Length, crc);
          updateCmd.AddParameter("@MaxWorkedVersion", DbType.String, maxWorkedVersion.Length, maxWorkedVersion);
          updateCmd.AddParameter("@LicCountUsed", DbType.Int32, (object)license.LicCountUsed);
          object retVal = updateCmd.ExecuteScalar();
          int count = Convert.ToInt32(retVal);
          if (count <= 0)
          {
            throw new Exception("Can't insert.");
          }
        }
      }
      catch (Exception ex)
      {
        JaldaRel.Log.FTLog.Error(ex.Message, "FTLicenseManager", "setCRC()");
        throw new Exception(ex.Message);
      }
    }

    /// <summary>
    /// Loads the file through FTLicenseProvider.GetLicFile. The file is valid only when the license
    /// ID equals what FTNetInterfaces.CheckMacAddress returns for it, the stored CRC equals a fresh
    /// Calccrc, and isValid passes in file mode, which skips the LicCountDb check and all database
    /// writes. Any exception is logged and yields false.
    /// </summary>
    public bool IsFileValid(string filePath, string currentVersion)
    {
      bool retVal = false;
      try
      {
        FTLicenseProvider fTlicenseProvider = new FTLicenseProvider();
        FTLicense License = null;
        try
        {
          License = fTlicenseProvider.GetLicFile(filePath);
        }
        catch
        {
          throw;
        }
        // compareByteArray decodes both arrays as ASCII text and compares the resulting strings.
        if ((License != null) && compareByteArray(License.ID, FTNetInterfaces.CheckMacAddress(License.ID)) && compareByteArray(License.CRC, FTLicenseProvider.Calccrc(License)) && (this.isValid(License, currentVersion, true)))
        {
          retVal = true;
        }
        License = null;
        fTlicenseProvider = null;
      }
      catch (Exception ex)
      {
        Log.FTLog.Error(ex.Message, "FTLicenseManager", "IsFileValid()");
      }
      return retVal;
    }

    /// <summary>
    /// RenameProfessionalLicense runs first, so a file named "PofessionalPrivate.2dblic" is moved
    /// to the returned name before the caller checks for it; this file system check happens on
    /// every call.
    /// </summary>
    public string GetProfPrivateLicensePath()
    {
      this.RenameProfessionalLicense();
      return Path.Combine(Path.Combine(JaldaRel.Configuration.FTSettings.AppConfigurationFolder, "License"), "ProfessionalPrivate.2dblic");
    }

    /// <summary>
    /// Any failure, including MoveTo throwing because the target already exists, is swallowed and
    /// the file is left where it was.
    /// </summary>
    public void RenameProfessionalLicense()
    {
      try
      {
        string OldPath = Path.Combine(Path.Combine(JaldaRel.Configuration.FTSettings.AppConfigurationFolder, "License"), "PofessionalPrivate.2dblic");
        if (File.Exists(OldPath))
        {
          System.IO.FileInfo objInfo = new System.IO.FileInfo(OldPath);
          string NewPath = Path.Combine(Path.Combine(JaldaRel.Configuration.FTSettings.AppConfigurationFolder, "License"), "ProfessionalPrivate.2dblic");
          objInfo.MoveTo(NewPath);
        }
      }
      catch
      { }
    }

    public string GetProfCorporateLicensePath()
    {
      string path = Path.Combine(Path.Combine(JaldaRel.Configuration.FTSettings.AppConfigurationFolder, "License"), "ProfessionalCorporate.2dblic");
      return path;
    }

    /// <summary>
    /// The result is AppConfigurationFolder\License\ followed by the name from CombineFileName, so
    /// the same subscription strings always map to the same file.
    /// </summary>
    public string GeStandCorporateLicensePath(string subscriptionDescription, string subscriptionName)
    {
      string path = Path.Combine(Path.Combine(JaldaRel.Configuration.FTSettings.AppConfigurationFolder, "License"), this.CombineFileName(subscriptionDescription, subscriptionName));
      return path;
    }

    #endregion Public

    #region Private

    /// <summary>
    /// Checks in order: null, then the LicCountDb == 2 rule in database mode, then CRC, expiry date
    /// and versions, and finally device counts. Each failing check except the last throws a
    /// resource message that is logged as information and turned into false. CompareVersions may
    /// already have written to the database before the count check runs.
    /// </summary>
    private bool isValid(FTLicense license, string currentVersion, bool isFile)
    {
      if (license == null)
      {
        return false;
      }
      bool retVal = false;
      try
      {
        if (!isFile && license.LicCountDb != 2)
        {
          throw new Exception(Properties.Resources.msgManyRow);
        }
        byte[] currCRC = FTLicenseProvider.Calccrc(license);
        if (CompareCRC(license.CRC, currCRC))
        {
          if (CompareDate(license.StartTime, license.Duration))
          {
            if (this.CompareVersions(license, currentVersion, isFile))
            {
              // The counts must agree, and seats may not be exceeded unless LicCount is -1.
              // Example: DevicesCount 3, LicCountUsed 3, LicCount 5 gives true, while DevicesCount
              // 3 with LicCountUsed 2 gives false.
              if ((license.DevicesCount == license.LicCountUsed) &&
                  ((license.DevicesCount <= license.LicCount) || (license.LicCount == -1)))
              {
                retVal = true;
              }
            }
            else
            {
              throw new Exception(Properties.Resources.msgVersionErr);
            }
          }
          else
          {
            throw new Exception(Properties.Resources.msgLicenseExpired);
          }
        }
        else
        {
          throw new Exception(Properties.Resources.msgBadCRC);
        }
      }
      catch (Exception ex)
      {
        Log.FTLog.Information(ex.Message, "FTLicenseManager", "Validate()");
        retVal = false;
      }
      return retVal;
    }

    /// <summary>
    /// True only while SupportEndDate is later than local now; in file mode that alone decides. In
    /// database mode the current version, including "-1", becomes MaxWorkedVersion and is saved
    /// with setCRC in a new transaction, so later calls compare against it. An expired support date
    /// is logged as information and returns false.
    /// </summary>
    private bool CompareSupportEndDate(FTLicense license, DateTime supportEndDate, string currentVersion, bool isFile)
    {
      bool retVal = false;
      try
      {
        if (DateTime.Compare(supportEndDate, DateTime.Now) > 0)
        {
          if (!isFile)
          {
            if (currentVersion == "-1")
            {
              retVal = true;
            }
            license.MaxWorkedVersion = currentVersion;
            using (FTDbConnection connectionInfo = new FTDbConnection(connectionSettings))
            {
              if (connectionInfo.State != ConnectionState.Open)
              {
                connectionInfo.Open();
              }
              using (DbTransaction trans = connectionInfo.BeginTransaction())
              {
                try
                {
                  this.setCRC(trans, connectionInfo, license);
                }
                catch
                {
                  trans.Rollback();
                }
                trans.Commit();
                retVal = true;
              }
              try
              {
                if (connectionInfo.State == ConnectionState.Open)
                  connectionInfo.Close();
              }
              catch
              { }
            }
          }
          else
          {
            retVal = true;
          }
        }
        else
        {
          JaldaRel.Log.FTLog.Information(Properties.Resources.msgSupportDateExpired, "FTActivation", "CompareSupportEndDate()");
        }
      }
      catch (Exception ex)
      {
        JaldaRel.Log.FTLog.Error(ex.Message, "FTLicenseManager", "CompareSupportEndDate()");
        retVal = false;
      }
      return retVal;
    }

    /// <summary>
    /// Parses the versions with System.Version; empty or "-1" means no bound. An unparsable bound
    /// is ignored, but an unparsable currentVersion other than "-1" throws msgNoCurrentVersion, and
    /// a current version below MinVersion or above MaxVersion throws too. Components compare
    /// numerically, so "2.10" is above "2.9". Errors are logged and return false.
    /// </summary>
    private bool CompareVersions(FTLicense license, string currentVersion, bool isFile)
    {
      bool retVal = false;
      Version devVersMin = null;
      Version devVersMax = null;
      Version devVersCurrentMax = null;
      Version devVersCurr = null;
      try
      {
        if (license == null)
        {
          throw new Exception("License is null.");
        }

        if (!String.IsNullOrEmpty(currentVersion) && currentVersion != "-1")
        {
          try
          {
            devVersCurr = new Version(currentVersion);
          }
          catch
          { }
        }

        if (currentVersion != "-1" && devVersCurr == null)
        {
          throw new Exception(Properties.Resources.msgNoCurrentVersion);
        }

        if (!String.IsNullOrEmpty(license.MinVersion) && license.MinVersion != "-1")
        {
          try
          {
            devVersMin = new Version(license.MinVersion);
          }
          catch
          {
          }
        }
        if (devVersMin != null && devVersCurr != null)
        {
          if (devVersMin.CompareTo(devVersCurr) > 0)
          {
            throw new Exception(Properties.Resources.msgAppVersionErr);
          }
        }

        if (!String.IsNullOrEmpty(license.MaxVersion) && license.MaxVersion != "-1")
        {
          try
          {
            devVersMax = new Version(license.MaxVersion);
          }
          catch
          {
          }
        }
        if (devVersMax != null && devVersCurr != null)
        {
          if (devVersCurr.CompareTo(devVersMax) > 0)
          {
            throw new Exception(Properties.Resources.msgAppVersionErr2);
          }
        }

        if (!String.IsNullOrEmpty(license.MaxWorkedVersion) && license.MaxWorkedVersion != "-1")
        {
          try
          {
            devVersCurrentMax = new Version(license.MaxWorkedVersion);
          }
          catch
          {
          }
        }
        // A version no newer than MaxWorkedVersion passes without a support check. A newer one, or
        // a missing value on either side (for example currentVersion "-1"), needs a valid support
        // end date. Example: MaxWorkedVersion "2.1" with current "2.0" gives true, while current
        // "2.2" depends on SupportEndDate.
        if (devVersCurrentMax != null && devVersCurr != null)
        {
          if (devVersCurr.CompareTo(devVersCurrentMax) > 0)
          {
            if (CompareSupportEndDate(license, license.SupportEndDate, currentVersion, isFile))
            {
              retVal = true;
            }
          }
          else
          {
            retVal = true;
          }
        }
        else
        {
          if (CompareSupportEndDate(license, license.SupportEndDate, currentVersion, isFile))
          {
            retVal = true;
          }
        }
      }
      catch (Exception ex)
      {
        Log.FTLog.Error(ex.Message, "FTLicenseManager", "CompareVersions()");
        retVal = false;
      }
      return retVal;
    }

    /// <summary>
    /// A negative duration means the license never expires. Otherwise the end is startDate plus
    /// duration days, and the result is true only while that end is strictly later than local now;
    /// with duration 0 it has already expired. If AddDays overflows, it throws, the error is
    /// logged, and false is returned.
    /// </summary>
    private static bool CompareDate(DateTime startDate, int duration)
    {

      bool retVal = false;
      try
      {
        if (duration < 0)
          return true;
        DateTime objEndDate = startDate.AddDays(duration);
        if (DateTime.Compare(objEndDate, DateTime.Now) > 0)
        {
          retVal = true;
        }
      }
      catch (Exception ex)
      {
        JaldaRel.Log.FTLog.Information(ex.Message, "FTLicenseManager", "CompareDate()");
      }
      return retVal;
    }

    /// <summary>
    /// Each array is rendered as hex with format X1, which does not pad, so {0x0A, 0xFF} becomes
    /// "AFF", and the two strings are compared. A null array throws, and the error is wrapped and
    /// rethrown.
    /// </summary>
    private static bool CompareCRC(byte[] CRC, byte[] CRCCurrent)
    {
      try
      {
        StringBuilder objStr1 = new StringBuilder();
        foreach (byte item in CRC)
        {
          objStr1.Append(string.Format("{0:X1}", item));
        }
        string CRCstr = objStr1.ToString();
        objStr1 = new StringBuilder();
        foreach (byte item in CRCCurrent)
        {
          objStr1.Append(string.Format("{0:X1}", item));
        }
        string CRCCurrentstr = objStr1.ToString();
        if (String.Compare(CRCstr, CRCCurrentstr) == 0)
        {
          return true;
        }
      }
      catch (Exception ex)
      {
        throw new Exception(ex.Message, ex);
      }
      return false;
    }

    /// <summary>
    /// Each array is turned into ASCII text and the texts are compared; a null array makes the
    /// decoding throw.
    /// </summary>
    private bool compareByteArray(byte[] ar1, byte[] ar2)
    {
      return byteArrayToStr(ar1).Equals(byteArrayToStr(ar2));
    }

    /// <summary>
    /// Encodes the string as ASCII, one byte per character.
    /// </summary>
    private byte[] strToByteArray(string str)
    {
      System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
      return encoding.GetBytes(str);
    }

    private string byteArrayToStr(byte[] array)
    {
      System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
      return encoding.GetString(array);
    }

    /// <summary>
    /// Formats the bytes as uppercase two-digit hex pairs joined by '-', for example {0x00, 0x1A,
    /// 0x2B} gives "00-1A-2B". Null or empty input returns msgNotSpecified. Device CRCs are
    /// computed over this text, so changing the format would stop stored CRCs from verifying.
    /// </summary>
    private string GetMacAddressString(byte[] mac)
    {
      string retVal = string.Empty;
      if (mac == null)
        return Properties.Resources.msgNotSpecified;
      if (mac.Length <= 0)
        return Properties.Resources.msgNotSpecified;
      //format MAC obtained from DB
      for (int i = 0; i < mac.Length; i++)
      {
        retVal += mac[i].ToString("X2");
        if (i != mac.Length - 1)
        {
          retVal += "-";
        }
      }
      return retVal;
    }
    #endregion Private

    #endregion Functions
  }
}
