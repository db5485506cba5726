-- 0025_cash_movement: cash movement.

CREATE TABLE cash_movement (
  uid BLOB NOT NULL PRIMARY KEY,
  branch_uid BLOB,
  register_uid BLOB,
  session_uid BLOB,
  direction INTEGER,
  amount_e4 INTEGER,
  reason TEXT,
  note TEXT,
  user_uid BLOB,
  approver_uid BLOB,
  reverses_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
