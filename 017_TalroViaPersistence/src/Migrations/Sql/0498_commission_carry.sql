-- 0498_commission_carry: commission carry.

CREATE TABLE sales_commission_carry (
  uid BLOB NOT NULL PRIMARY KEY,
  sale_uid BLOB,
  from_sale_uid BLOB,
  staff_uid BLOB,
  base_e4 INTEGER,
  amount_e4 INTEGER,
  rate_bp INTEGER,
  rounding_mode INTEGER,
  business_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
