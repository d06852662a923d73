-- Licence tables of the admin database (JaldaRel.Client.Licensing). Shipped without rows: a licence
-- row and its CRC are issued for a customer and are never made here.
-- ftdraranialicense: the licence is row EntryID = 1 (FTLicenseProvider.GetLicDb, FTLicenseManager.setCRC).
CREATE TABLE IF NOT EXISTS ftdraranialicense (
  EntryID INT NOT NULL,
  Type INT NOT NULL,
  LicCount INT NOT NULL,
  LicCountUsed INT NOT NULL DEFAULT 0,
  StartTime DATETIME NOT NULL,
  Duration INT NOT NULL,
  MinVersion VARCHAR(50),
  MaxVersion VARCHAR(50),
  SupportEndDate DATETIME NOT NULL,
  MaxWorkedVersion VARCHAR(50),
  OrderNo VARCHAR(100),
  ServerGuid VARCHAR(100),
  ServerName VARCHAR(255),
  DbName VARCHAR(255),
  IsWebServiceDB TINYINT(1) NOT NULL DEFAULT 0,
  CRC VARBINARY(255),
  PRIMARY KEY (EntryID)
);
-- ftdraraniadevices: one row per licensed computer; on MySQL/MariaDB MACAddress holds HEX(mac).
CREATE TABLE IF NOT EXISTS ftdraraniadevices (
  LicenseID INT NOT NULL,
  MACAddress VARCHAR(64) NOT NULL,
  FirstAccess DATETIME NOT NULL,
  CRC VARBINARY(255),
  ComputerName VARCHAR(255),
  LastAccess DATETIME,
  LastClientID BINARY(16),
  LastWorkedVersion VARCHAR(50),
  IPAddress VARCHAR(64),
  PRIMARY KEY (MACAddress)
);
