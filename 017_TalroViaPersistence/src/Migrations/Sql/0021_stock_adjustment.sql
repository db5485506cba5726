-- 0021_stock_adjustment: stock adjustment.

CREATE TABLE adjustment_document (
  uid BLOB NOT NULL PRIMARY KEY,
  document_number TEXT,
  series_uid BLOB,
  business_number INTEGER,
  branch_uid BLOB,
  location_uid BLOB,
  reason INTEGER,
  note TEXT,
  user_uid BLOB,
  approver_uid BLOB,
  reverses_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER,
  client_key TEXT,
  operation_uid BLOB
);

CREATE TABLE adjustment_line (
  uid BLOB NOT NULL PRIMARY KEY,
  document_uid BLOB,
  line_no INTEGER,
  product_uid BLOB,
  batch_uid BLOB,
  serial_uid BLOB,
  quantity_delta_e6 INTEGER,
  unit_cost_e4 INTEGER
);
