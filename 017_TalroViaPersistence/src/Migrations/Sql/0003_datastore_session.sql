-- 0003_datastore_session: datastore session.

CREATE TABLE datastore_session (
  id INTEGER PRIMARY KEY,
  state INTEGER,
  boot_session_id TEXT,
  opened_at_utc INTEGER,
  closed_at_utc INTEGER
);
