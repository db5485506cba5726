-- 0407_datastore_edition: datastore edition.

CREATE TABLE datastore_edition (
  id INTEGER PRIMARY KEY,
  edition TEXT,
  since_utc TEXT
);
