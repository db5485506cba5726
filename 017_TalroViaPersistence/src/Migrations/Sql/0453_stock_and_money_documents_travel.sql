-- 0453_stock_and_money_documents_travel: stock and money documents travel.

CREATE TABLE transfer_event (
  uid BLOB NOT NULL PRIMARY KEY,
  transfer_uid BLOB,
  event INTEGER,
  document_number TEXT,
  branch_uid BLOB,
  user_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER,
  operation_uid BLOB
);
