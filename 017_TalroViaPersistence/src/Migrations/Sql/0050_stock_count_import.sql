-- 0050_stock_count_import: stock count import.

CREATE TABLE stock_count_import (
  uid BLOB NOT NULL PRIMARY KEY,
  count_uid BLOB,
  operation_key TEXT,
  file_hash TEXT,
  rows INTEGER,
  imported_at_utc INTEGER,
  actor_uid BLOB
);

CREATE UNIQUE INDEX ux_stock_count_import_operation_key ON stock_count_import (operation_key);
