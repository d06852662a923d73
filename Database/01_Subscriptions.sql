-- Subscription and mapping files served to the clients (JaldaRel.SubscriptionProviders.FTDbSubscriptionProvider).
-- FileType: 1 subscription, 2 mapping, 3 subscription schema, 4 mapping schema.
CREATE TABLE IF NOT EXISTS ftDraraNiaSubscriptions (
  FileType INT NOT NULL,
  FileName VARCHAR(255) NOT NULL,
  FileContent LONGBLOB,
  PRIMARY KEY (FileType, FileName)
);
