-- 0406_licence_binding: licence binding.

CREATE TABLE licence_binding (
  id INTEGER PRIMARY KEY,
  business_uid BLOB,
  managed_since_utc TEXT,
  last_standing INTEGER,
  last_standing_utc TEXT
);
