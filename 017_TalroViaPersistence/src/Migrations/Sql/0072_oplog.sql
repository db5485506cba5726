-- 0072_oplog: oplog.

CREATE TABLE oplog (
  device_ordinal INTEGER,
  install_epoch INTEGER,
  seq INTEGER,
  entity_kind INTEGER,
  entity_uid BLOB,
  hlc_micros INTEGER,
  hlc_counter INTEGER,
  PRIMARY KEY (device_ordinal, install_epoch, seq)
);

CREATE TABLE oplog_conflict (
  uid BLOB NOT NULL PRIMARY KEY,
  device_ordinal INTEGER,
  install_epoch INTEGER,
  seq INTEGER,
  entity_kind INTEGER,
  entity_uid BLOB,
  hlc_micros INTEGER,
  hlc_counter INTEGER,
  occupant_entity_uid BLOB,
  operation_key TEXT,
  detected_at_utc INTEGER
);
