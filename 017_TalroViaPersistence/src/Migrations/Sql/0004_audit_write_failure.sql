-- 0004_audit_write_failure: audit write failure.

CREATE TABLE audit_write_failure (
  uid BLOB NOT NULL PRIMARY KEY,
  device_ordinal INTEGER,
  category INTEGER,
  action INTEGER,
  entity_type INTEGER,
  entity_uid BLOB,
  actor_uid BLOB,
  failure_kind INTEGER,
  detail TEXT,
  attempts INTEGER,
  acknowledged INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
