-- 0007_settings_and_business_profile: settings and business profile.

CREATE TABLE setting_value (
  definition_id TEXT,
  scope_type INTEGER,
  scope_uid BLOB,
  kind INTEGER,
  value_int INTEGER,
  value_text TEXT,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  PRIMARY KEY (definition_id, scope_type, scope_uid)
);

CREATE TABLE business_profile (
  id INTEGER PRIMARY KEY,
  legal_name TEXT,
  trading_name TEXT,
  address TEXT,
  city TEXT,
  province TEXT,
  country TEXT,
  phone TEXT,
  email TEXT,
  website TEXT,
  sector TEXT,
  description TEXT,
  logo BLOB,
  logo_media_type TEXT,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
