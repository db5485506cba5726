-- 0084_serial_capture: serial capture.

CREATE TABLE serial (
  uid BLOB NOT NULL PRIMARY KEY,
  product_uid BLOB,
  serial_no TEXT,
  state INTEGER,
  location_uid BLOB,
  sold_sale_line_uid BLOB,
  received_cost_e4 INTEGER,
  supplier_uid BLOB,
  receipt_uid BLOB,
  created_at_utc INTEGER,
  selling_price_e4 INTEGER,
  battery_health_percent INTEGER,
  battery_cycle_count INTEGER,
  condition_note TEXT,
  cost_e4 INTEGER,
  cost_carried_over INTEGER,
  condition INTEGER,
  min_price_e4 INTEGER,
  facts_json TEXT,
  imei2 TEXT
);

ALTER TABLE product ADD COLUMN serial_capture_mode INTEGER;
