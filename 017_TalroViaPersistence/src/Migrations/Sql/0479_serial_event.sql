-- 0479_serial_event: serial event.

CREATE TABLE serial_event (
  uid BLOB NOT NULL PRIMARY KEY,
  serial_uid BLOB,
  kind INTEGER,
  at_utc INTEGER,
  business_day INTEGER,
  actor TEXT,
  note TEXT,
  facts_json TEXT,
  document_uid BLOB,
  operation_uid BLOB
);
