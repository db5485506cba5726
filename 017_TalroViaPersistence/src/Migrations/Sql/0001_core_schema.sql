-- 0001_core_schema: core schema.

CREATE TABLE audit (
  uid BLOB NOT NULL PRIMARY KEY,
  seq INTEGER,
  category INTEGER,
  action INTEGER,
  entity_type INTEGER,
  entity_uid BLOB,
  actor_uid BLOB,
  approver_uid BLOB,
  before_value TEXT,
  after_value TEXT,
  reason TEXT,
  branch_uid BLOB,
  register_uid BLOB,
  app_version TEXT,
  online_state TEXT,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  row_hash BLOB
);

CREATE TABLE branch_authority (
  uid BLOB NOT NULL PRIMARY KEY,
  branch_uid BLOB,
  subject TEXT,
  certificate BLOB,
  serial TEXT,
  not_before_utc INTEGER,
  not_after_utc INTEGER,
  is_current INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE location (
  uid BLOB NOT NULL PRIMARY KEY,
  branch_uid BLOB,
  name TEXT,
  code TEXT,
  kind INTEGER,
  address TEXT,
  is_sellable_from INTEGER,
  is_active INTEGER,
  is_archived INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE register (
  uid BLOB NOT NULL PRIMARY KEY,
  branch_uid BLOB,
  name TEXT,
  code TEXT,
  default_sell_from_uid BLOB,
  is_active INTEGER,
  is_archived INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE VIEW stock_location AS SELECT uid, is_active FROM location;

CREATE TABLE device (
  uid BLOB NOT NULL PRIMARY KEY,
  ordinal INTEGER,
  name TEXT,
  public_key BLOB,
  soft_fingerprint BLOB,
  branch_uid BLOB,
  register_uid BLOB,
  auth_state INTEGER,
  install_epoch INTEGER,
  is_self INTEGER,
  file_path TEXT,
  app_version TEXT,
  registered_at_utc INTEGER,
  time_confidence INTEGER
);

CREATE TABLE outbox (
  uid BLOB NOT NULL PRIMARY KEY,
  seq INTEGER,
  kind INTEGER,
  payload BLOB,
  attempts INTEGER,
  state INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER
);

CREATE TABLE operation (
  uid BLOB NOT NULL PRIMARY KEY,
  state INTEGER,
  result_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  resolved_at_utc INTEGER
);

CREATE TABLE maintenance_guard (
  id INTEGER PRIMARY KEY,
  v INTEGER
);

CREATE TABLE time_high_water_mark (
  id INTEGER PRIMARY KEY,
  instant_utc INTEGER,
  boot_session_id TEXT,
  anchor_ticks INTEGER,
  device_ordinal INTEGER
);

CREATE TABLE clock_correction (
  device_ordinal INTEGER,
  seq INTEGER,
  kind INTEGER,
  before_instant_utc INTEGER,
  before_session_id INTEGER,
  before_ticks INTEGER,
  after_instant_utc INTEGER,
  after_session_id INTEGER,
  after_ticks INTEGER,
  observed_utc INTEGER,
  source TEXT,
  outcome INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  authorising_audit_uid BLOB,
  PRIMARY KEY (device_ordinal, seq)
);

CREATE TABLE branch (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  code TEXT,
  address TEXT,
  city TEXT,
  province TEXT,
  phone TEXT,
  time_zone_id TEXT,
  is_active INTEGER,
  is_archived INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

INSERT INTO maintenance_guard (id, v) VALUES (0, 0);
