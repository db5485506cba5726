-- 0030_supplier_and_purchase_bill: supplier and purchase bill.

CREATE TABLE supplier (
  uid BLOB NOT NULL PRIMARY KEY,
  code TEXT,
  name TEXT,
  name_urdu TEXT,
  company_name TEXT,
  contact_person TEXT,
  email TEXT,
  address TEXT,
  city TEXT,
  ntn TEXT,
  strn TEXT,
  payment_terms_days INTEGER,
  credit_limit_e4 INTEGER,
  note TEXT,
  search_terms TEXT,
  status INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE supplier_phone (
  uid BLOB NOT NULL PRIMARY KEY,
  supplier_uid BLOB,
  number TEXT,
  canonical TEXT,
  is_primary INTEGER
);

CREATE TABLE purchase_bill (
  uid BLOB NOT NULL PRIMARY KEY,
  document_number TEXT,
  series_uid BLOB,
  business_number INTEGER,
  supplier_bill_number TEXT,
  supplier_uid BLOB,
  branch_uid BLOB,
  location_uid BLOB,
  delivery_reference TEXT,
  subtotal_e4 INTEGER,
  discount_e4 INTEGER,
  charges_e4 INTEGER,
  tax_e4 INTEGER,
  total_e4 INTEGER,
  amount_paid_e4 INTEGER,
  note TEXT,
  user_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  received_at_utc INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER,
  due_at_utc INTEGER,
  operation_uid BLOB,
  stock_moved_by INTEGER,
  bill_day INTEGER,
  client_key TEXT
);

CREATE TABLE purchase_bill_line (
  uid BLOB NOT NULL PRIMARY KEY,
  bill_uid BLOB,
  line_no INTEGER,
  product_uid BLOB,
  batch_uid BLOB,
  serial_uid BLOB,
  quantity_e6 INTEGER,
  unit_cost_e4 INTEGER,
  discount_e4 INTEGER,
  line_total_e4 INTEGER,
  receipt_line_uid BLOB,
  unit_code TEXT,
  unit_factor INTEGER,
  unit_quantity_e6 INTEGER
);
