-- 0042_purchase_bill_void: purchase bill void.

CREATE TABLE purchase_bill_void (
  uid BLOB NOT NULL PRIMARY KEY,
  bill_uid BLOB,
  bill_number TEXT,
  supplier_uid BLOB,
  branch_uid BLOB,
  reason TEXT,
  total_e4 INTEGER,
  ledger_entry_uid BLOB,
  user_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER,
  operation_uid BLOB
);
