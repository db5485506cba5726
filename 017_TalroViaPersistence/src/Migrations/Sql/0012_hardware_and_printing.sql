-- 0012_hardware_and_printing: hardware and printing.

CREATE TABLE print_job (
  document_uid BLOB,
  occurred_at_utc INTEGER,
  state INTEGER
);

CREATE TABLE reprint_log (
  document_uid BLOB
);

CREATE TABLE printer_configuration (
  uid BLOB NOT NULL PRIMARY KEY,
  device_ordinal INTEGER,
  name TEXT,
  target INTEGER,
  endpoint TEXT,
  paper_width INTEGER,
  characters_per_line INTEGER,
  cut INTEGER,
  feed_lines_before_cut INTEGER,
  drawer_kick_pulse_ms INTEGER,
  drawer_attached INTEGER,
  language INTEGER,
  dots_per_inch INTEGER,
  is_default INTEGER,
  is_active INTEGER
);
