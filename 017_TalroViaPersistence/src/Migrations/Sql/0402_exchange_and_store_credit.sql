-- 0402_exchange_and_store_credit: exchange and store credit.

CREATE TABLE exchange_link (
  return_uid BLOB NOT NULL PRIMARY KEY,
  sale_uid BLOB,
  credit_e4 INTEGER,
  business_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER
);

CREATE TABLE store_credit_entry (
  uid BLOB NOT NULL PRIMARY KEY,
  customer_uid BLOB,
  direction INTEGER,
  amount_e4 INTEGER,
  document_uid BLOB,
  document_number TEXT,
  user_uid BLOB,
  business_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  applies_to_uid BLOB,
  operation_uid BLOB,
  reason TEXT,
  holder_uid BLOB,
  note TEXT,
  source_line_uid BLOB
);
