-- 0441_store_credit_voucher: store credit voucher.

CREATE TABLE store_credit_issue (
  uid BLOB NOT NULL PRIMARY KEY,
  amount_e4 INTEGER,
  customer_uid BLOB,
  document_number TEXT,
  document_uid BLOB,
  expires_at INTEGER,
  occurred_at_utc INTEGER
);
