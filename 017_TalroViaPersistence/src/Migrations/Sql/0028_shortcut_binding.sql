-- 0028_shortcut_binding: shortcut binding.

CREATE TABLE shortcut_binding (
  role_uid BLOB,
  command INTEGER,
  key INTEGER,
  modifiers INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
