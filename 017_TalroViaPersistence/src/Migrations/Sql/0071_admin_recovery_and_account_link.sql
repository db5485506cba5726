-- 0071_admin_recovery_and_account_link: admin recovery and account link.

CREATE TABLE evdevel_account_link (
  id INTEGER PRIMARY KEY,
  google_sub TEXT,
  email TEXT,
  email_verified_at INTEGER,
  display_name TEXT,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
