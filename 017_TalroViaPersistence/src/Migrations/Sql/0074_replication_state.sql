-- 0074_replication_state: replication state.

CREATE TABLE sync_cursor (
  peer_device_ordinal INTEGER,
  peer_install_epoch INTEGER,
  direction INTEGER,
  through_seq INTEGER,
  updated_at_utc INTEGER,
  PRIMARY KEY (peer_device_ordinal, peer_install_epoch, direction)
);

CREATE TABLE sync_deferred (
  device_ordinal INTEGER,
  install_epoch INTEGER,
  seq INTEGER,
  entity_kind INTEGER,
  entity_uid BLOB,
  hlc_micros INTEGER,
  hlc_counter INTEGER,
  operation_key TEXT,
  occurred_at_utc INTEGER,
  awaiting_seq INTEGER,
  attempts INTEGER,
  deferred_at_utc INTEGER,
  PRIMARY KEY (device_ordinal, install_epoch, seq)
);

CREATE TABLE sync_incident (
  uid BLOB NOT NULL PRIMARY KEY,
  kind INTEGER,
  peer_device_ordinal INTEGER,
  reason_code INTEGER,
  entity_uid BLOB,
  detected_at_utc INTEGER,
  acknowledged_at_utc INTEGER
);
