-- 0525_sales_side_stores: the columns the print queue, reprint log, barcode templates and
-- stock integrity findings store, which their tables were created without.

ALTER TABLE print_job ADD COLUMN uid BLOB;
ALTER TABLE print_job ADD COLUMN enqueue_seq INTEGER;
ALTER TABLE print_job ADD COLUMN business_number TEXT;
ALTER TABLE print_job ADD COLUMN target INTEGER;
ALTER TABLE print_job ADD COLUMN target_name TEXT;
ALTER TABLE print_job ADD COLUMN payload BLOB;
ALTER TABLE print_job ADD COLUMN attempts INTEGER NOT NULL DEFAULT 0;
ALTER TABLE print_job ADD COLUMN failure_reason INTEGER NOT NULL DEFAULT 0;
ALTER TABLE print_job ADD COLUMN failure_detail TEXT NOT NULL DEFAULT '';
ALTER TABLE print_job ADD COLUMN device_ordinal INTEGER;
CREATE UNIQUE INDEX ux_print_job_uid ON print_job (uid);
CREATE INDEX ix_print_job_state ON print_job (state, enqueue_seq);

ALTER TABLE reprint_log ADD COLUMN uid BLOB;
ALTER TABLE reprint_log ADD COLUMN business_number TEXT;
ALTER TABLE reprint_log ADD COLUMN actor_uid BLOB;
ALTER TABLE reprint_log ADD COLUMN copy_number INTEGER;
ALTER TABLE reprint_log ADD COLUMN was_voided INTEGER;
ALTER TABLE reprint_log ADD COLUMN beyond_limit INTEGER;
ALTER TABLE reprint_log ADD COLUMN occurred_at_utc INTEGER;
CREATE UNIQUE INDEX ux_reprint_log_uid ON reprint_log (uid);
CREATE INDEX ix_reprint_log_document ON reprint_log (document_uid);

CREATE TABLE barcode_template (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  prefix TEXT,
  total_length INTEGER,
  item_code_offset INTEGER,
  item_code_length INTEGER,
  value_offset INTEGER,
  value_length INTEGER,
  value_decimals INTEGER,
  embedded_kind INTEGER,
  has_check_digit INTEGER,
  require_valid_check_digit INTEGER,
  is_active INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

ALTER TABLE stock_integrity_finding ADD COLUMN uid BLOB;
ALTER TABLE stock_integrity_finding ADD COLUMN product_uid BLOB;
ALTER TABLE stock_integrity_finding ADD COLUMN location_uid BLOB;
ALTER TABLE stock_integrity_finding ADD COLUMN ledger_qty_e6 INTEGER;
ALTER TABLE stock_integrity_finding ADD COLUMN ledger_value_e4 INTEGER;
ALTER TABLE stock_integrity_finding ADD COLUMN cached_qty_e6 INTEGER;
ALTER TABLE stock_integrity_finding ADD COLUMN cached_value_e4 INTEGER;
ALTER TABLE stock_integrity_finding ADD COLUMN currency TEXT;
ALTER TABLE stock_integrity_finding ADD COLUMN currency_places INTEGER;
ALTER TABLE stock_integrity_finding ADD COLUMN trigger_kind INTEGER;
CREATE UNIQUE INDEX ux_stock_integrity_finding_uid ON stock_integrity_finding (uid);

ALTER TABLE store_credit_entry ADD COLUMN holder_before BLOB;
ALTER TABLE store_credit_entry ADD COLUMN expires_before INTEGER;
ALTER TABLE store_credit_entry ADD COLUMN expires_after INTEGER;
