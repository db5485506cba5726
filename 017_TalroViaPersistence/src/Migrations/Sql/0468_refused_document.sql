-- 0468_refused_document: refused document.

CREATE TABLE refused_document (
  device_ordinal INTEGER,
  install_epoch INTEGER,
  seq INTEGER,
  entity_kind INTEGER,
  entity_uid BLOB,
  operation_uid BLOB,
  operation_occurred_at_utc INTEGER,
  body BLOB,
  refused_at_utc INTEGER
);
