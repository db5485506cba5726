-- 0506_return_void: return void.

CREATE TABLE return_void (
  uid BLOB NOT NULL PRIMARY KEY,
  branch_uid BLOB,
  register_uid BLOB,
  session_uid BLOB,
  return_uid BLOB,
  return_number TEXT,
  reason TEXT,
  user_uid BLOB,
  approver_uid BLOB,
  was_closed_session INTEGER,
  total_e4 INTEGER,
  tax_e4 INTEGER,
  business_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  operation_uid BLOB
);
