-- 0507_bulk_edit: bulk edit.

CREATE TABLE bulk_edit (
  uid BLOB NOT NULL PRIMARY KEY,
  change_count INTEGER,
  client_key TEXT,
  made_by_uid BLOB,
  occurred_at_utc INTEGER,
  product_count INTEGER,
  source_summary TEXT,
  undo_until_utc INTEGER,
  undoes_uid BLOB,
  undone_at_utc INTEGER,
  undone_by_uid BLOB,
  location_uid BLOB
);

CREATE TABLE bulk_edit_change (
  bulk_edit_uid BLOB,
  ordinal INTEGER,
  after_value TEXT,
  before_value TEXT,
  column_id INTEGER,
  product_name TEXT,
  product_uid BLOB,
  qualifier TEXT,
  value_kind INTEGER
);

CREATE TABLE bulk_edit_adjustment (
  bulk_edit_uid BLOB,
  adjustment_uid BLOB
);
