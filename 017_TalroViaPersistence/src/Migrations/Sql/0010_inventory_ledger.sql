-- 0010_inventory_ledger: inventory ledger.

CREATE TABLE stock_ledger (
  uid BLOB NOT NULL PRIMARY KEY,
  product_uid BLOB,
  batch_uid BLOB,
  serial_uid BLOB,
  location_uid BLOB,
  qty_delta_e6 INTEGER,
  unit_cost_e4 INTEGER,
  cost_effect_e4 INTEGER,
  reason INTEGER,
  source_type INTEGER,
  source_uid BLOB,
  user_uid BLOB,
  register_uid BLOB,
  business_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  cost_basis INTEGER,
  corrects_uid BLOB,
  layer_uid BLOB,
  layer_receipt_uid BLOB,
  layer_remaining_e6 INTEGER
);

CREATE TABLE stock_position (
  product_uid BLOB,
  location_uid BLOB,
  total_value_e4 INTEGER,
  total_qty_e6 INTEGER,
  PRIMARY KEY (product_uid, location_uid)
);

CREATE TABLE stock_integrity_finding (
  is_rebuilt INTEGER,
  occurred_at_utc INTEGER
);

CREATE TABLE replenishment (
  product_uid BLOB,
  location_uid BLOB,
  minimum_e6 INTEGER,
  reorder_point_e6 INTEGER,
  reorder_quantity_e6 INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  PRIMARY KEY (product_uid, location_uid)
);

CREATE INDEX ix_stock_ledger_src ON stock_ledger (source_type, source_uid);
