-- 0430_expense_void: expense void.

CREATE TABLE expense_void (
  uid BLOB NOT NULL PRIMARY KEY,
  expense_uid BLOB,
  expense_number TEXT,
  account_uid BLOB,
  account_name TEXT,
  branch_uid BLOB,
  reason TEXT,
  amount_e4 INTEGER,
  user_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER,
  operation_uid BLOB
);

CREATE UNIQUE INDEX ux_expense_void_expense ON expense_void (expense_uid);
