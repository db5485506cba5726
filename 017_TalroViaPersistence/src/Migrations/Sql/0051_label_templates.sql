-- 0051_label_templates: label templates.

CREATE TABLE label_design_assignment (
  category_uid BLOB NOT NULL PRIMARY KEY,
  design_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE label_sheet_cursor (
  stock_code TEXT,
  device_ordinal INTEGER,
  next_label INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  PRIMARY KEY (stock_code, device_ordinal)
);
