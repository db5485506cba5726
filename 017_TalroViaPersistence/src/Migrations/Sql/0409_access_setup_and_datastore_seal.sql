-- 0409_access_setup_and_datastore_seal: access setup and datastore seal.

CREATE TABLE access_setup (
  id INTEGER PRIMARY KEY,
  state_json TEXT,
  updated_at_utc INTEGER,
  completed_at_utc INTEGER
);

CREATE TABLE datastore_seal (
  id INTEGER PRIMARY KEY,
  business_id BLOB,
  source TEXT,
  recorded_at_utc TEXT,
  sealed_at_utc INTEGER
);
