-- 0024_register_session: register session.

CREATE TABLE register_session (
  uid BLOB NOT NULL PRIMARY KEY,
  closed_at_utc INTEGER,
  expected_e4 INTEGER,
  opened_at_utc INTEGER,
  opening_float_e4 INTEGER
);
