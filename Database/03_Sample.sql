-- Server tables of the sample subscription (Configuration/Subscriptions/Sample.xml: items Contacts and Tasks).
--
-- Primary key: the server numbers the rows (ID INT AUTO_INCREMENT). The mapping sends it to the client as the
-- property ServerID, an Outlook user property of the item that holds the server's key; ServerID stays empty
-- on items made in Outlook until their insert has reached the server, which gives the key back in the applied
-- rows (ChangesApplied) for UpdatePrimaryKey. The client's local table is keyed by the item's EntryID, which
-- never goes to the server; ServerID is an ordinary nullable column there.
--
-- Tracking columns, in the order of trackingFields: CreatedBy, AnchorCreated, UpdatedBy, AnchorUpdated (this
-- table), DeletedBy, AnchorDeleted (the _Tombstone table), ClientID (both). Anchors are UTC DATETIME values;
-- a row counts as inserted while AnchorCreated = AnchorUpdated. Synchronisation writes the originator (0 without
-- authentication), the anchors and the client's ClientID itself. Other writers get the anchors from the column
-- defaults and the update trigger and leave CreatedBy/UpdatedBy 0 and ClientID NULL, so every client receives
-- their changes. The delete trigger keeps the key of each deleted row in the _Tombstone table.

CREATE TABLE IF NOT EXISTS Contacts (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  FirstName VARCHAR(100) NULL,
  LastName VARCHAR(100) NULL,
  CompanyName VARCHAR(200) NULL,
  Email1Address VARCHAR(255) NULL,
  BusinessTelephoneNumber VARCHAR(50) NULL,
  CreatedBy INT NOT NULL DEFAULT 0,
  AnchorCreated DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
  UpdatedBy INT NOT NULL DEFAULT 0,
  AnchorUpdated DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
  ClientID CHAR(36) NULL
);

CREATE TABLE IF NOT EXISTS Contacts_Tombstone (
  ID INT NOT NULL PRIMARY KEY,
  DeletedBy INT NOT NULL DEFAULT 0,
  AnchorDeleted DATETIME NOT NULL,
  ClientID CHAR(36) NULL
);

CREATE TRIGGER IF NOT EXISTS Contacts_Update BEFORE UPDATE ON Contacts FOR EACH ROW
  SET NEW.AnchorUpdated = UTC_TIMESTAMP();

CREATE TRIGGER IF NOT EXISTS Contacts_Delete AFTER DELETE ON Contacts FOR EACH ROW
  INSERT INTO Contacts_Tombstone (ID, DeletedBy, AnchorDeleted, ClientID) VALUES (OLD.ID, 0, UTC_TIMESTAMP(), NULL)
  ON DUPLICATE KEY UPDATE DeletedBy = 0, AnchorDeleted = UTC_TIMESTAMP(), ClientID = NULL;

CREATE TABLE IF NOT EXISTS Tasks (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Subject VARCHAR(255) NULL,
  Body TEXT NULL,
  DueDate DATETIME NULL,
  PercentComplete INT NULL,
  Importance INT NULL,
  CreatedBy INT NOT NULL DEFAULT 0,
  AnchorCreated DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
  UpdatedBy INT NOT NULL DEFAULT 0,
  AnchorUpdated DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
  ClientID CHAR(36) NULL
);

CREATE TABLE IF NOT EXISTS Tasks_Tombstone (
  ID INT NOT NULL PRIMARY KEY,
  DeletedBy INT NOT NULL DEFAULT 0,
  AnchorDeleted DATETIME NOT NULL,
  ClientID CHAR(36) NULL
);

CREATE TRIGGER IF NOT EXISTS Tasks_Update BEFORE UPDATE ON Tasks FOR EACH ROW
  SET NEW.AnchorUpdated = UTC_TIMESTAMP();

CREATE TRIGGER IF NOT EXISTS Tasks_Delete AFTER DELETE ON Tasks FOR EACH ROW
  INSERT INTO Tasks_Tombstone (ID, DeletedBy, AnchorDeleted, ClientID) VALUES (OLD.ID, 0, UTC_TIMESTAMP(), NULL)
  ON DUPLICATE KEY UPDATE DeletedBy = 0, AnchorDeleted = UTC_TIMESTAMP(), ClientID = NULL;

-- The remote sample's contacts (Database/Subscriptions/Remote.xml): a table of their own, as each server table is
-- one local table and one Outlook folder.
CREATE TABLE IF NOT EXISTS RemoteContacts LIKE Contacts;

CREATE TABLE IF NOT EXISTS RemoteContacts_Tombstone LIKE Contacts_Tombstone;

CREATE TRIGGER IF NOT EXISTS RemoteContacts_Update BEFORE UPDATE ON RemoteContacts FOR EACH ROW
  SET NEW.AnchorUpdated = UTC_TIMESTAMP();

CREATE TRIGGER IF NOT EXISTS RemoteContacts_Delete AFTER DELETE ON RemoteContacts FOR EACH ROW
  INSERT INTO RemoteContacts_Tombstone (ID, DeletedBy, AnchorDeleted, ClientID) VALUES (OLD.ID, 0, UTC_TIMESTAMP(), NULL)
  ON DUPLICATE KEY UPDATE DeletedBy = 0, AnchorDeleted = UTC_TIMESTAMP(), ClientID = NULL;
