-- 0438_sync_resolution: sync resolution.

CREATE TABLE sync_resolution (
  uid BLOB NOT NULL PRIMARY KEY,
  subject_kind INTEGER,
  subject_uid BLOB,
  other_uid BLOB,
  decision INTEGER,
  detail TEXT,
  note TEXT,
  resolved_by_user_uid BLOB,
  device_ordinal INTEGER,
  resolved_at_utc INTEGER
);
