-- 0006_roles_and_permissions: roles and permissions.

CREATE TABLE role (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  display_name TEXT,
  description TEXT,
  colour TEXT,
  is_system INTEGER,
  is_archived INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE role_permission (
  role_uid BLOB,
  permission TEXT,
  threshold_e4 INTEGER,
  PRIMARY KEY (role_uid, permission)
);

CREATE TABLE user_role (
  user_uid BLOB,
  role_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  PRIMARY KEY (user_uid, role_uid)
);

CREATE TABLE role_merge_audit (
  flag_set INTEGER,
  from_role_uid BLOB,
  held_target INTEGER,
  into_role_uid BLOB,
  user_uid BLOB
);

CREATE TABLE permission_catalog_version (
  id INTEGER PRIMARY KEY,
  version INTEGER,
  permission_count INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER
);
