-- 0422_purchase_order_and_goods_receipt: purchase order and goods receipt.

CREATE TABLE purchase_order (
  uid BLOB NOT NULL PRIMARY KEY,
  document_number TEXT,
  series_uid BLOB,
  business_number INTEGER,
  client_key TEXT,
  supplier_uid BLOB,
  branch_uid BLOB,
  location_uid BLOB,
  order_day INTEGER,
  expected_day INTEGER,
  status INTEGER,
  note TEXT,
  total_e4 INTEGER,
  created_by BLOB,
  created_at_utc INTEGER,
  business_day INTEGER,
  edited_by BLOB,
  edited_at_utc INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER,
  approved_at_utc INTEGER,
  approved_by BLOB,
  end_reason TEXT,
  ended_at_utc INTEGER,
  ended_by BLOB,
  sent_at_utc INTEGER,
  sent_by BLOB,
  shared_at_utc INTEGER,
  shared_by BLOB
);

CREATE TABLE purchase_order_line (
  uid BLOB NOT NULL PRIMARY KEY,
  order_uid BLOB,
  line_no INTEGER,
  product_uid BLOB,
  quantity_e6 INTEGER,
  unit_cost_e4 INTEGER,
  line_total_e4 INTEGER,
  unit_code TEXT,
  unit_factor INTEGER,
  unit_quantity_e6 INTEGER
);

CREATE TABLE goods_receipt (
  uid BLOB NOT NULL PRIMARY KEY,
  document_number TEXT,
  series_uid BLOB,
  business_number INTEGER,
  client_key TEXT,
  supplier_uid BLOB,
  order_uid BLOB,
  branch_uid BLOB,
  location_uid BLOB,
  delivery_reference TEXT,
  note TEXT,
  total_e4 INTEGER,
  no_bill_expected INTEGER,
  user_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  received_at_utc INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER,
  operation_uid BLOB
);

CREATE TABLE goods_receipt_line (
  uid BLOB NOT NULL PRIMARY KEY,
  receipt_uid BLOB,
  line_no INTEGER,
  product_uid BLOB,
  order_line_uid BLOB,
  batch_uid BLOB,
  quantity_e6 INTEGER,
  unit_cost_e4 INTEGER,
  line_total_e4 INTEGER,
  expires_on INTEGER,
  batch_no TEXT,
  unit_code TEXT,
  unit_factor INTEGER,
  unit_quantity_e6 INTEGER
);

CREATE TABLE goods_receipt_void (
  uid BLOB NOT NULL PRIMARY KEY,
  receipt_uid BLOB,
  receipt_number TEXT,
  supplier_uid BLOB,
  branch_uid BLOB,
  reason TEXT,
  total_e4 INTEGER,
  user_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER,
  operation_uid BLOB
);
