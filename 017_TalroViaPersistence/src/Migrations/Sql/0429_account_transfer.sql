-- 0429_account_transfer: account transfer.

CREATE TABLE account_transfer (
  uid BLOB NOT NULL PRIMARY KEY,
  document_number TEXT,
  series_uid BLOB,
  business_number INTEGER,
  request_key TEXT,
  from_account_uid BLOB,
  from_account_name TEXT,
  to_account_uid BLOB,
  to_account_name TEXT,
  amount_e4 INTEGER,
  fee_e4 INTEGER,
  note TEXT,
  reverses_uid BLOB,
  void_reason TEXT,
  user_uid BLOB,
  branch_uid BLOB,
  business_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  operation_uid BLOB
);
