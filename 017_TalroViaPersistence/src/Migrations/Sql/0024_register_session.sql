-- 0024_register_session: register session.

CREATE TABLE register_session (
  uid BLOB NOT NULL PRIMARY KEY,
  branch_uid BLOB,
  register_uid BLOB,
  opened_by_uid BLOB,
  opened_at_utc INTEGER,
  opening_float_e4 INTEGER,
  previous_close_e4 INTEGER,
  opening_reason TEXT,
  opening_note TEXT,
  closed_by_uid BLOB,
  closed_at_utc INTEGER,
  counted_e4 INTEGER,
  expected_e4 INTEGER,
  variance_e4 INTEGER,
  closing_reason TEXT,
  closing_note TEXT,
  reopen_count INTEGER,
  close_approved_by_uid BLOB,
  close_approved_at_utc INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
