-- 0027_held_order: held order.

CREATE TABLE held_order (
  uid BLOB NOT NULL PRIMARY KEY,
  claimed_by_uid BLOB,
  customer_display_name TEXT,
  held_at_utc INTEGER,
  held_by_uid BLOB,
  line_count INTEGER,
  name TEXT,
  reference TEXT,
  register_uid BLOB,
  total_e4 INTEGER
);

CREATE TABLE held_order_line (
  product_uid BLOB,
  unit_code TEXT,
  unit_factor_to_base INTEGER
);
