-- 0070_device_registry: device registry.

CREATE TABLE device_certificate (
  device_uid BLOB NOT NULL PRIMARY KEY,
  authority_uid BLOB,
  certificate BLOB,
  serial TEXT,
  issued_at_utc INTEGER,
  not_after_utc INTEGER,
  revoked_at_utc INTEGER,
  revoked_reason TEXT,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
