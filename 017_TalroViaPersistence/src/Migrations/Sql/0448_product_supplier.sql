-- 0448_product_supplier: product supplier.

CREATE TABLE product_supplier (
  uid BLOB NOT NULL PRIMARY KEY,
  product_uid BLOB,
  supplier_uid BLOB,
  supplier_code TEXT,
  is_preferred INTEGER,
  is_archived INTEGER
);

CREATE TABLE product_supplier_cost (
  uid BLOB NOT NULL PRIMARY KEY,
  product_supplier_uid BLOB,
  cost_e4 INTEGER,
  quoted_cost_e4 INTEGER,
  quoted_factor INTEGER,
  pack_uid BLOB,
  effective_day INTEGER,
  occurred_at_utc INTEGER,
  user_uid BLOB
);
