-- 0032_stock_count: stock count.

CREATE TABLE stock_count (
  uid BLOB NOT NULL PRIMARY KEY,
  document_number TEXT,
  series_uid BLOB,
  business_number INTEGER,
  branch_uid BLOB,
  location_uid BLOB,
  name TEXT,
  status INTEGER,
  uncounted_to_zero INTEGER,
  adjustment_uid BLOB,
  user_uid BLOB,
  approver_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER,
  blind INTEGER DEFAULT 0,
  legacy_window INTEGER DEFAULT 0,
  round INTEGER DEFAULT 1
);

CREATE TABLE stock_count_line (
  uid BLOB NOT NULL PRIMARY KEY,
  count_uid BLOB,
  product_uid BLOB,
  product_name TEXT,
  unit_name TEXT,
  unit_precision INTEGER,
  expected_qty_e6 INTEGER,
  counted_qty_e6 INTEGER,
  unit_cost_e4 INTEGER,
  snapshot_at_utc INTEGER,
  counted_at_utc INTEGER,
  batch_uid BLOB,
  recount_flagged INTEGER DEFAULT 0
);

CREATE TABLE stock_count_assignee (
  count_uid BLOB,
  user_uid BLOB,
  section TEXT,
  assigned_by_uid BLOB,
  assigned_at_utc INTEGER,
  PRIMARY KEY (count_uid, user_uid, section)
);
