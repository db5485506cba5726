-- 0036_batch: batch.

CREATE TABLE batch (
  uid BLOB NOT NULL PRIMARY KEY,
  product_uid BLOB,
  batch_no TEXT,
  manufactured_on INTEGER,
  expires_on INTEGER,
  received_cost_e4 INTEGER,
  mrp_e4 INTEGER,
  supplier_uid BLOB,
  receipt_uid BLOB,
  state INTEGER,
  created_at_utc INTEGER
);

CREATE TABLE batch_position (
  batch_uid BLOB,
  location_uid BLOB,
  qty_e6 INTEGER,
  PRIMARY KEY (batch_uid, location_uid)
);
