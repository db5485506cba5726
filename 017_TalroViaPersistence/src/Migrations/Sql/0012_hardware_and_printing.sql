-- 0012_hardware_and_printing: hardware and printing.

CREATE TABLE print_job (
  document_uid BLOB,
  occurred_at_utc INTEGER,
  state INTEGER
);

CREATE TABLE reprint_log (
  document_uid BLOB
);
