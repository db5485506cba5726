-- 0509_licence_memory: licence memory.

CREATE TABLE licence_memory (
  id INTEGER PRIMARY KEY,
  body BLOB,
  written_at_utc INTEGER
);
