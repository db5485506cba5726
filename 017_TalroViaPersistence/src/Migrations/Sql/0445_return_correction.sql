-- 0445_return_correction: return correction.

CREATE TABLE return_correction (
  replacement_return_uid BLOB NOT NULL PRIMARY KEY,
  replaces_return_uid BLOB,
  user_uid BLOB,
  reason TEXT,
  replaces_number TEXT,
  replaces_total_e4 INTEGER,
  business_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER
);
