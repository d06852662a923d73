/*
 * Holds the license record and ties it to one machine. The default constructor stamps the record
 * with this machine's MAC address. Custom serialization stores that ID encrypted with FTCrypt and
 * stores the other fields as plain values. On load it decrypts the ID and compares it with the MAC
 * that FTNetInterfaces.CheckMacAddress reports, so a license file serialized on another machine
 * fails to load. Every load or save failure is logged and replaced by one resource message:
 * corrupted file on load, cannot store on save.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Data;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Net.NetworkInformation;
using JaldaRel.Log;

namespace JaldaRel.Client.Licensing
{
    //Данные программного ключа
    [Serializable()]
    public class FTLicense : License, ISerializable
    {
        /// <summary>
        /// FTClientLicenseProvider.GetLicenseType treats Expired, ProfessionalPrivate,
        /// ProfessionalCorporate and StandardCorporate as final results. Any other value makes it
        /// try to issue a license.
        /// </summary>
        public enum LicenseType
        {
            Server = 10,
            ProfessionalPrivate = 21,
            ProfessionalCorporate = 31,
            StandardCorporate = 32,
            Undefined = -1,
            Expired = -999,
            NoLicense = 0,
            // no licence, the user chose to continue in FormNoLicense
            CorporateTryDown = 30
        }

        /// <summary>
        /// Written out and read back by serialization only. The AppGuid property does not read this
        /// field and returns a fixed string instead.
        /// </summary>
        private String appGuid;
        
		private String serverName;
        public String ServerName
		{
			get { return serverName; }
			set { serverName = value; }
		}

		private String subscriptionName = String.Empty;
		public String SubscriptionName {
			get { return subscriptionName; }
			set { subscriptionName = value;}
		}

		/// <summary>
		/// Holds the MAC bytes unencrypted in memory. Only the serialized form is encrypted, and
		/// there is no setter, so the ID is set only by the two constructors.
		/// </summary>
		private byte[] id;
        public byte[] ID
		{
			get { return id; }
		}

        private String dbName;
        public String DbName
        {
            get { return dbName; }
            set { dbName = value; }
        }
        
        private int devicesCount;
        public int DevicesCount
        {
            get { return devicesCount; }
            set { devicesCount = value; }
        }

        private int entryID;
        public int EntryID
        {
            get { return entryID; }
            set { entryID = value; }
        }
        
        public String AppGuid
        {
            get 
            {
                 return "F8615C76-3280-4BBD-86DE-E80C6F0957C5"; 
            }
        }

        private String serverGuid;
        public String ServerGuid
        {
            get { return serverGuid; }
            set { serverGuid = value; }
        }

        private String orderNo;
        public String OrderNo
        {
            get { return orderNo; }
            set { orderNo = value; }
        }
        
        private LicenseType type;
        public LicenseType Type
        {
            get { return type; }
            set { type = value; }
        }

        private int licCountDb;
        public int LicCountDb
        {
            get { return licCountDb; }
            set { licCountDb = value; }
        }
		
		private bool isWebServiceDB;
		public bool IsWebServiceDB
		{
			get { return isWebServiceDB; }
			set { isWebServiceDB = value; }
		}


        private int licCount;
        public int LicCount
        {
            get { return licCount; }
            set { licCount = value; }
        }

        private int licCountUsed;
        public int LicCountUsed
        {
            get { return licCountUsed; }
            set { licCountUsed = value; }
        }

        private DateTime startTime;
        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        private int duration;
        public int Duration
        {
            get { return duration; }
            set { duration = value; }
        }

        private string minVersion;
        public string MinVersion
        {
            get { return minVersion; }
            set { minVersion = value; }
        }

        private string maxVersion;
        public string MaxVersion
        {
            get { return maxVersion; }
            set { maxVersion = value; }
        }

        private DateTime supportEndDate;
        public DateTime SupportEndDate
        {
            get { return supportEndDate; }
            set { supportEndDate = value; }
        }

        private String maxWorkedVersion;
        public string MaxWorkedVersion
        {
            get { return maxWorkedVersion; }
            set { maxWorkedVersion = value; }
        }

        /// <summary>
        /// Stored and restored exactly as given; this class neither computes nor checks it.
        /// </summary>
        private byte[] cRC;
        public byte[] CRC
        {
            get { return cRC; }
            set { cRC = value; }
        }

        public FTLicense()
        {
            id = FTNetInterfaces.MacAddress();
        }

        /// <summary>
        /// The ID is decrypted and checked against the MAC before any other field is read. A record
        /// from another machine therefore fails straight away.
        /// </summary>
        public FTLicense(SerializationInfo info, StreamingContext ctxt)
        {
            try
            {
                id = FTCrypt.dec((byte[])info.GetValue("ID", typeof(byte[])));
                // The decrypted ID is passed to CheckMacAddress. The result must be non-empty and
                // must match the ID, otherwise loading is refused.
                byte[] _id = FTNetInterfaces.CheckMacAddress(id);
                if (_id == null || _id.Length == 0)
                {
                    throw new Exception(Properties.Resources.msgNoMac);
                }
                if (!compareByteArray(id, _id))
                {
                    throw new Exception(Properties.Resources.msgDiffMAC);
                }
                // Each key must match the one written in GetObjectData exactly. A missing key
                // makes GetValue throw, and the catch reports that as a corrupted file.
                licCountDb = (int)info.GetValue("LicCountDb", typeof(int));
                devicesCount = (int)info.GetValue("DevicesCount", typeof(int));
                serverName = (string)info.GetValue("ServerName", typeof(string));
                dbName = (string)info.GetValue("DbName", typeof(string));
                appGuid = (string)info.GetValue("AppGuid", typeof(string));
                orderNo = (string)info.GetValue("OrderNo", typeof(string));
                licCount = (int)info.GetValue("LicCount", typeof(int));
                licCountUsed = (int)info.GetValue("LicCountUsed", typeof(int));
                type = (LicenseType)info.GetValue("Type", typeof(LicenseType));
                startTime = (DateTime)info.GetValue("StartTime", typeof(DateTime));
                duration = (int)info.GetValue("Duration", typeof(int));
                minVersion = (string)info.GetValue("MinVersion", typeof(string));
                maxVersion = (string)info.GetValue("MaxVersion", typeof(string));
                supportEndDate = (DateTime)info.GetValue("SupportEndDate", typeof(DateTime));
                maxWorkedVersion = (string)info.GetValue("MaxWorkedVersion", typeof(string));
				IsWebServiceDB = (bool)info.GetValue("IsWebServiceDB", typeof(bool));
				subscriptionName = (string)info.GetValue("SubscriptionName", typeof(string));
                cRC = (byte[])info.GetValue("CRC", typeof(byte[]));
            }
            catch (Exception ex)
            {
                // Whatever the cause, including the MAC checks above, callers see only the
                // corrupted-file message. The specific text appears only in the log.
                FTLog.Error(ex.Message, "FTLicense", "FTLicense()");
                throw new Exception(Properties.Resources.msgCorruptedLicFile);
            }
        }

        /// <summary>
        /// Key names here must stay in step with the deserialization constructor. The ID is
        /// encrypted with FTCrypt.enc, and every other field, including CRC, is written as is.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            try
            {
                info.AddValue("ID", FTCrypt.enc(id));
                info.AddValue("LicCountDb", licCountDb);
                info.AddValue("DevicesCount", devicesCount);
                info.AddValue("ServerName", serverName);
                info.AddValue("DbName", dbName);
                info.AddValue("AppGuid", appGuid);
                info.AddValue("OrderNo", orderNo);
                info.AddValue("LicCount", licCount);
                info.AddValue("LicCountUsed", licCountUsed);
                info.AddValue("Type", type);
                info.AddValue("StartTime", startTime);
                info.AddValue("Duration", duration);
                info.AddValue("MinVersion", minVersion);
                info.AddValue("MaxVersion", maxVersion);
                info.AddValue("SupportEndDate", supportEndDate);
                info.AddValue("MaxWorkedVersion", maxWorkedVersion);
				info.AddValue("IsWebServiceDB", isWebServiceDB);
				info.AddValue("SubscriptionName", subscriptionName);
				info.AddValue("CRC", cRC);
			}
            catch (Exception ex)
            {
                FTLog.Error(ex.Message, "FTLicense", "GetObjectData()");
                throw new Exception(Properties.Resources.msgCantStoreLicense);
            }
        }

        /// <summary>
        /// Compares by decoding both arrays as ASCII text and comparing the resulting strings. For
        /// example, {0x41,0x42} turns into "AB" on both sides and counts as equal.
        /// </summary>
        private bool compareByteArray(byte[] ar1, byte[] ar2)
        {
            return byteArrayToStr(ar1).Equals(byteArrayToStr(ar2));
        }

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

        public override void Dispose()
        {
            throw new Exception(Properties.Resources.msgNotImplemented);
        }

        public override string LicenseKey
        {
            get { throw new Exception(Properties.Resources.msgNotImplemented); }
        }
    }
}
