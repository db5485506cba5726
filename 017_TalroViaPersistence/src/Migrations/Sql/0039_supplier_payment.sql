-- 0039_supplier_payment: supplier payment.

CREATE TABLE supplier_payment (
  uid BLOB NOT NULL PRIMARY KEY,
  document_number TEXT,
  series_uid BLOB,
  business_number INTEGER,
  supplier_uid BLOB,
  branch_uid BLOB,
  amount_e4 INTEGER,
  allocated_e4 INTEGER,
  method_name TEXT,
  account_uid BLOB,
  reference TEXT,
  note TEXT,
  cash_movement_uid BLOB,
  ledger_entry_uid BLOB,
  reverses_uid BLOB,
  void_reason TEXT,
  user_uid BLOB,
  approver_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER,
  operation_uid BLOB,
  client_key TEXT,
  credit_applied INTEGER
);

CREATE TABLE supplier_payment_allocation (
  uid BLOB NOT NULL PRIMARY KEY,
  payment_uid BLOB,
  bill_uid BLOB,
  amount_e4 INTEGER
);
