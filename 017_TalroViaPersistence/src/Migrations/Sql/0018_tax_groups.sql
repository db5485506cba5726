-- 0018_tax_groups: tax groups.

CREATE TABLE tax_group (
  uid BLOB NOT NULL PRIMARY KEY,
  code TEXT,
  name TEXT,
  name_urdu TEXT,
  treatment INTEGER,
  is_active INTEGER,
  is_archived INTEGER,
  legal_reference TEXT,
  source_verified_utc INTEGER,
  origin INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE tax_component (
  uid BLOB NOT NULL PRIMARY KEY,
  code TEXT,
  name TEXT,
  name_urdu TEXT,
  rate_type INTEGER,
  scaled_rate_e6 INTEGER,
  fixed_amount_e4 INTEGER,
  calculation_base INTEGER,
  rounding_mode INTEGER,
  effective_from_utc INTEGER,
  effective_to_utc INTEGER,
  authority TEXT,
  authority_code TEXT,
  reporting_code TEXT,
  is_active INTEGER,
  legal_reference TEXT,
  source_verified_utc INTEGER,
  origin INTEGER,
  condition_kind INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE tax_group_component (
  group_uid BLOB,
  component_uid BLOB,
  ordinal INTEGER,
  PRIMARY KEY (group_uid, component_uid)
);
