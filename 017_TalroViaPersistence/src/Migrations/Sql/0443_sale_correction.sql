-- 0443_sale_correction: sale correction.

CREATE TABLE sale_correction (
  replacement_sale_uid BLOB NOT NULL PRIMARY KEY,
  replaces_sale_uid BLOB,
  void_uid BLOB,
  user_uid BLOB,
  business_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER
);

CREATE TABLE void_record (
  uid BLOB NOT NULL PRIMARY KEY,
  branch_uid BLOB,
  register_uid BLOB,
  session_uid BLOB,
  sale_uid BLOB,
  sale_number TEXT,
  reason TEXT,
  user_uid BLOB,
  approver_uid BLOB,
  was_closed_session INTEGER,
  total_e4 INTEGER,
  business_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  operation_uid BLOB
);

CREATE UNIQUE INDEX ux_void_record_sale ON void_record (sale_uid);
