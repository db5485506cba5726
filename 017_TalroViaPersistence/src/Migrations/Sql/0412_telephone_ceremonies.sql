-- 0412_telephone_ceremonies: telephone ceremonies.

CREATE TABLE telephone_challenge (
  ceremony_uid BLOB,
  purpose INTEGER,
  device_id TEXT,
  challenge TEXT,
  issued_at_utc INTEGER,
  wrong_attempts INTEGER,
  state INTEGER,
  closed_at_utc INTEGER
);

CREATE TABLE telephone_grant (
  ceremony_uid BLOB,
  kind INTEGER,
  granted_at_utc INTEGER,
  ends_at_utc INTEGER,
  token_id_at_grant TEXT,
  superseded_at_utc TEXT,
  superseded_by_token_id TEXT
);
