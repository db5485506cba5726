-- 0016_shipped_role_grants: shipped role grants.

CREATE TABLE shipped_role_grant (
  role_uid BLOB,
  permission_name TEXT,
  was_applied INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  PRIMARY KEY (role_uid, permission_name)
);
