-- 0073_pairing_and_trust: pairing and trust.

CREATE TABLE device_pairing (
  uid BLOB NOT NULL PRIMARY KEY,
  branch_uid BLOB,
  code_salt BLOB,
  code_hash BLOB,
  created_at_utc INTEGER,
  expires_at_utc INTEGER,
  state INTEGER,
  attempts INTEGER,
  claimed_by_device_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE pin_salt (
  branch_uid BLOB NOT NULL PRIMARY KEY,
  salt BLOB
);

CREATE TABLE receipt_qr_key (
  uid BLOB NOT NULL PRIMARY KEY,
  generation INTEGER,
  material BLOB,
  is_current INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  UNIQUE (generation)
);
