-- 0009_numbering_series: numbering series.

CREATE TABLE numbering_series (
  uid BLOB NOT NULL PRIMARY KEY,
  document_type INTEGER,
  branch_uid BLOB,
  register_uid BLOB,
  branch_code TEXT,
  register_code TEXT,
  prefix TEXT,
  suffix INTEGER,
  padded_width INTEGER,
  starting_number TEXT,
  increment INTEGER,
  reset_period INTEGER,
  fy_start_month INTEGER,
  fy_start_day INTEGER,
  is_active INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE numbering_counter (
  document_type INTEGER,
  branch_code TEXT,
  register_code TEXT,
  reset_rule INTEGER,
  first_business_day INTEGER,
  last_allocated INTEGER,
  device_ordinal INTEGER,
  PRIMARY KEY (document_type, branch_code, register_code)
);
