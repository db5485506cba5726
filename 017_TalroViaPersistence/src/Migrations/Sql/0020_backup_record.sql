-- 0020_backup_record: backup record.

CREATE TABLE backup_record (
  uid BLOB NOT NULL PRIMARY KEY,
  device_ordinal INTEGER,
  started_at_utc INTEGER,
  finished_at_utc INTEGER,
  trigger_kind INTEGER,
  artifact_path TEXT,
  artifact_bytes INTEGER,
  outcome INTEGER,
  detail TEXT,
  control_totals TEXT,
  schema_version INTEGER,
  requested_by_uid BLOB
);
