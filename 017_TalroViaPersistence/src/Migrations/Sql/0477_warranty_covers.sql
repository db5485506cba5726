-- 0477_warranty_covers: warranty covers.

CREATE TABLE product_warranty_cover (
  product_uid BLOB,
  position INTEGER,
  kind INTEGER,
  name TEXT,
  length INTEGER,
  unit INTEGER,
  start_rule INTEGER,
  applies_to INTEGER
);
