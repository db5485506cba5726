-- 0510_catalogue_library: catalogue library.

CREATE TABLE catalogue_source (
  uid BLOB NOT NULL PRIMARY KEY,
  kind INTEGER,
  catalogue_id TEXT,
  name TEXT,
  version INTEGER,
  country TEXT,
  header_json TEXT,
  file_name TEXT,
  picture_folder TEXT,
  item_count INTEGER,
  first_imported_utc INTEGER,
  last_imported_utc INTEGER
);

CREATE TABLE library_item (
  uid BLOB NOT NULL PRIMARY KEY,
  source_uid BLOB,
  item_key TEXT,
  parent_uid BLOB,
  is_family INTEGER,
  state INTEGER,
  discontinued INTEGER,
  product_uid BLOB,
  name TEXT,
  category TEXT,
  brand TEXT,
  generic_name TEXT,
  salt_composition TEXT,
  strength TEXT,
  dosage_form TEXT,
  storage_conditions TEXT,
  unit_code TEXT,
  sku TEXT,
  barcode TEXT,
  tags TEXT,
  picture TEXT,
  pack_names TEXT,
  price_hint_e4 INTEGER,
  mrp_hint_e4 INTEGER,
  batch_tracked INTEGER,
  expiry_tracked INTEGER,
  serial_tracked INTEGER,
  catalogue_version INTEGER,
  price_hint_version INTEGER,
  added_in_version INTEGER,
  updated_utc INTEGER,
  rows_json TEXT,
  prev_mrp_hint_e4 INTEGER,
  prev_price_hint_e4 INTEGER
);

CREATE TABLE import_record (
  uid BLOB NOT NULL PRIMARY KEY,
  seq INTEGER,
  number TEXT,
  kind INTEGER,
  state INTEGER,
  made_by_uid BLOB,
  source_label TEXT,
  source_uid BLOB,
  added_count INTEGER,
  to_library_count INTEGER,
  skipped_count INTEGER,
  failed_count INTEGER,
  client_key TEXT,
  occurred_at_utc INTEGER
);

CREATE TABLE import_record_product (
  record_uid BLOB,
  product_uid BLOB,
  PRIMARY KEY (record_uid, product_uid)
);

CREATE TABLE import_record_adjustment (
  record_uid BLOB,
  adjustment_uid BLOB,
  adjustment_number TEXT,
  PRIMARY KEY (record_uid, adjustment_uid)
);
