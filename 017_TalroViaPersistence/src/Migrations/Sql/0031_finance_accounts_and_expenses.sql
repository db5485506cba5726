-- 0031_finance_accounts_and_expenses: finance accounts and expenses.

CREATE TABLE financial_account (
  uid BLOB NOT NULL PRIMARY KEY,
  account_code INTEGER,
  name TEXT,
  kind INTEGER,
  account_number TEXT,
  bank_name TEXT,
  branch_uid BLOB,
  status INTEGER,
  settles_into_uid BLOB,
  system_key TEXT,
  card_fee_hundredths INTEGER,
  settle_after_days INTEGER,
  settle_mode INTEGER,
  boot_session_id TEXT,
  device_ordinal INTEGER,
  mono_ticks INTEGER,
  occurred_at_utc INTEGER,
  settle_from_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER
);

CREATE TABLE financial_ledger (
  uid BLOB NOT NULL PRIMARY KEY,
  account_code INTEGER,
  debit_e4 INTEGER,
  credit_e4 INTEGER,
  source_type INTEGER,
  source_uid BLOB,
  branch_uid BLOB,
  description TEXT,
  business_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  account_uid BLOB
);

CREATE TABLE expense (
  uid BLOB NOT NULL PRIMARY KEY,
  document_number TEXT,
  series_uid BLOB,
  business_number INTEGER,
  category_uid BLOB,
  category_name TEXT,
  account_uid BLOB,
  account_name TEXT,
  branch_uid BLOB,
  payee TEXT,
  reference TEXT,
  note TEXT,
  amount_e4 INTEGER,
  tax_e4 INTEGER,
  user_uid BLOB,
  approver_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER,
  operation_uid BLOB
);

CREATE TABLE expense_category (
  uid BLOB NOT NULL PRIMARY KEY,
  code TEXT,
  name TEXT,
  parent_uid BLOB,
  is_archived INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
