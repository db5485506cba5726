-- 0047_product_variants: product variants.

CREATE TABLE product_attribute (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  name_urdu TEXT,
  code TEXT,
  display_order INTEGER,
  state INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE product_attribute_value (
  uid BLOB NOT NULL PRIMARY KEY,
  attribute_uid BLOB,
  name TEXT,
  name_urdu TEXT,
  code TEXT,
  display_order INTEGER,
  state INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE variant_attribute_value (
  product_uid BLOB,
  attribute_uid BLOB,
  value_uid BLOB,
  PRIMARY KEY (product_uid, attribute_uid)
);
