-- 0501_batch_event_and_alias: batch event and alias.

CREATE TABLE batch_event (
  uid BLOB NOT NULL PRIMARY KEY,
  batch_uid BLOB,
  manufactured_on INTEGER,
  expires_on INTEGER,
  received_cost_e4 INTEGER,
  mrp_e4 INTEGER,
  supplier_uid BLOB,
  receipt_uid BLOB,
  state INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  operation_uid BLOB
);

CREATE TABLE batch_alias (
  alias_uid BLOB NOT NULL PRIMARY KEY,
  batch_uid BLOB,
  created_at_utc INTEGER
);
