-- 0450_sales_documents_travel: sales documents travel.

CREATE TABLE khata_document (
  uid BLOB NOT NULL PRIMARY KEY,
  customer_uid BLOB,
  entry_type INTEGER,
  reverses_uid BLOB,
  document_number TEXT,
  business_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  operation_uid BLOB
);
