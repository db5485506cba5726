-- 0023_customer_credit: customer credit.

CREATE TABLE party_ledger (
  uid BLOB NOT NULL PRIMARY KEY,
  party_kind INTEGER,
  party_uid BLOB,
  entry_type INTEGER,
  document_type INTEGER,
  document_uid BLOB,
  document_number TEXT,
  description TEXT,
  debit_e4 INTEGER,
  credit_e4 INTEGER,
  branch_uid BLOB,
  user_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE credit_invoice (
  sale_uid BLOB NOT NULL PRIMARY KEY,
  customer_uid BLOB,
  due_date INTEGER,
  derived_from_period_days INTEGER,
  origin INTEGER,
  branch_uid BLOB,
  user_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
