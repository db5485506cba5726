-- 0462_customer_refund: customer refund.

CREATE TABLE customer_refund (
  uid BLOB NOT NULL PRIMARY KEY,
  document_number TEXT,
  series_uid BLOB,
  business_number INTEGER,
  customer_uid BLOB,
  branch_uid BLOB,
  register_uid BLOB,
  session_uid BLOB,
  amount_e4 INTEGER,
  method_name TEXT,
  account_code INTEGER,
  account_uid BLOB,
  reference TEXT,
  note TEXT,
  ledger_entry_uid BLOB,
  cash_movement_uid BLOB,
  reverses_uid BLOB,
  void_reason TEXT,
  client_key TEXT,
  user_uid BLOB,
  approver_uid BLOB,
  business_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  operation_uid BLOB
);

CREATE UNIQUE INDEX ux_customer_refund_reverses ON customer_refund (reverses_uid);
