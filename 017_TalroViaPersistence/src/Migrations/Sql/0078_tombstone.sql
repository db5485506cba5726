-- 0078_tombstone: tombstone.

CREATE TABLE tombstone (
  uid BLOB NOT NULL PRIMARY KEY,
  entity_table TEXT,
  entity_key TEXT,
  scope_type INTEGER,
  scope_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER
);
