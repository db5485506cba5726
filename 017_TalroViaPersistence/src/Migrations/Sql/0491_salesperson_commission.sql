-- 0491_salesperson_commission: salesperson commission.

CREATE TABLE sales_commission_entry (
  uid BLOB NOT NULL PRIMARY KEY,
  staff_uid BLOB,
  kind INTEGER,
  sale_uid BLOB,
  source_uid BLOB,
  business_day INTEGER,
  base_e4 INTEGER,
  rate_bp INTEGER,
  amount_e4 INTEGER,
  rounding_e4 INTEGER,
  rounding_mode INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  basis INTEGER,
  deduct_on_return INTEGER
);

ALTER TABLE app_user ADD COLUMN is_salesperson INTEGER;

ALTER TABLE app_user ADD COLUMN commission_rate_bp INTEGER;

ALTER TABLE sale ADD COLUMN salesperson_uid BLOB;
