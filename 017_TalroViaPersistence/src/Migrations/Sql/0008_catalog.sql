-- 0008_catalog: catalog.

CREATE TABLE product (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  name_urdu TEXT,
  receipt_name TEXT,
  unit_code TEXT,
  retail_price_e4 INTEGER,
  price_tax_inclusive INTEGER,
  cost_price_e4 INTEGER,
  sku TEXT,
  product_code TEXT,
  category_uid BLOB,
  brand_uid BLOB,
  tax_group_uid BLOB,
  type INTEGER,
  state INTEGER,
  is_incomplete INTEGER,
  is_weighed INTEGER,
  description TEXT,
  kitchen_name TEXT,
  is_loose_sale_allowed INTEGER,
  markup_bp INTEGER,
  min_selling_price_e4 INTEGER,
  price_change_allowed INTEGER,
  discount_prohibited INTEGER,
  is_favourite INTEGER,
  tile_colour INTEGER,
  expiry_tracked INTEGER,
  batch_tracked INTEGER,
  expiry_return_days INTEGER,
  expiry_discount_days INTEGER,
  on_expiry_action INTEGER,
  returnable_to_supplier INTEGER,
  warranty_months INTEGER,
  warranty_terms TEXT,
  generic_name TEXT,
  salt_composition TEXT,
  strength TEXT,
  dosage_form TEXT,
  shelf_location TEXT,
  parent_uid BLOB,
  variant_key TEXT,
  image_hash TEXT,
  device_type INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  image BLOB,
  image_media_type TEXT
);

CREATE TABLE category (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  name_urdu TEXT,
  parent_uid BLOB,
  colour TEXT,
  display_order INTEGER,
  default_tax_group_uid BLOB,
  is_archived INTEGER,
  expiry_tracked_default INTEGER,
  batch_tracked_default INTEGER,
  expiry_return_days INTEGER,
  expiry_discount_days INTEGER,
  on_expiry_action INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE brand (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  name_urdu TEXT,
  is_archived INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE unit (
  uid BLOB NOT NULL PRIMARY KEY,
  code TEXT,
  name TEXT,
  name_urdu TEXT,
  abbreviation TEXT,
  decimal_places INTEGER,
  is_weight INTEGER,
  base_code TEXT,
  factor_to_base INTEGER,
  is_archived INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE product_barcode (
  value TEXT,
  product_uid BLOB,
  symbology TEXT,
  quantity_multiplier INTEGER,
  pack_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER
);

CREATE TABLE product_tag (
  product_uid BLOB,
  tag TEXT
);
