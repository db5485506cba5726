-- 0092_recovery_operations: recovery operations.

CREATE TABLE search_index_version (
  id INTEGER PRIMARY KEY,
  normaliser_version INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER
);

CREATE TABLE search_term (
  kind INTEGER,
  entity_id BLOB,
  term TEXT,
  weight INTEGER
);
