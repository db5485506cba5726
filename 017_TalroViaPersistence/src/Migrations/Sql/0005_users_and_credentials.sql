-- 0005_users_and_credentials: users and credentials.

CREATE TABLE app_user (
  uid BLOB NOT NULL PRIMARY KEY,
  username TEXT,
  display_username TEXT,
  full_name TEXT,
  display_name TEXT,
  employee_code TEXT,
  phone TEXT,
  email TEXT,
  language_tag TEXT,
  notes TEXT,
  is_administrator INTEGER,
  status INTEGER,
  branch_uid BLOB,
  starts_on INTEGER,
  ends_on INTEGER,
  boot_session_id TEXT,
  device_ordinal INTEGER,
  mono_ticks INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER
);

CREATE TABLE credential_policy (
  id INTEGER PRIMARY KEY,
  device_ordinal INTEGER,
  lockout_seconds INTEGER,
  lockout_threshold INTEGER,
  password_expiry_days INTEGER,
  password_min_length INTEGER,
  password_reuse_depth INTEGER,
  pin_min_length INTEGER
);

CREATE TABLE auth_failure_state (
  user_uid BLOB,
  device_ordinal INTEGER,
  consecutive_failures INTEGER,
  locked_until_utc INTEGER,
  last_failure_at_utc INTEGER,
  PRIMARY KEY (user_uid, device_ordinal)
);

CREATE TABLE username_reservation (
  username TEXT NOT NULL PRIMARY KEY,
  first_user_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE user_credential (
  user_uid BLOB,
  method INTEGER,
  verifier TEXT,
  must_change INTEGER,
  expires_at_utc INTEGER,
  version INTEGER,
  pepper_id BLOB,
  set_at_utc INTEGER,
  verifier_value BLOB,
  is_retired INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  PRIMARY KEY (user_uid, method)
);

CREATE TABLE password_history (
  user_uid BLOB,
  verifier TEXT,
  set_at_utc INTEGER
);

INSERT INTO credential_policy (id, password_min_length, password_expiry_days, password_reuse_depth, pin_min_length, lockout_threshold, lockout_seconds, device_ordinal)
VALUES (0, 6, 0, 5, 4, 20, 900, 0);
