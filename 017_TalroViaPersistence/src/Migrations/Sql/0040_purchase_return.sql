-- 0040_purchase_return: purchase return.

CREATE TABLE purchase_return (
  uid BLOB NOT NULL PRIMARY KEY,
  document_number TEXT,
  series_uid BLOB,
  business_number INTEGER,
  supplier_uid BLOB,
  bill_uid BLOB,
  branch_uid BLOB,
  location_uid BLOB,
  reason TEXT,
  note TEXT,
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

CREATE TABLE purchase_return_line (
  uid BLOB NOT NULL PRIMARY KEY,
  return_uid BLOB,
  line_no INTEGER,
  bill_line_uid BLOB,
  product_uid BLOB,
  quantity_e6 INTEGER,
  unit_cost_e4 INTEGER,
  line_total_e4 INTEGER,
  batch_uid BLOB,
  serial_uid BLOB
);
