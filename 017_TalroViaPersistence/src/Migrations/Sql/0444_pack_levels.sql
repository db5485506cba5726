-- 0444_pack_levels: pack levels.

CREATE TABLE product_pack (
  uid BLOB NOT NULL PRIMARY KEY,
  product_uid BLOB,
  unit_code TEXT,
  factor INTEGER,
  sell_price_e4 INTEGER,
  cost_e4 INTEGER,
  is_sold INTEGER,
  is_bought INTEGER,
  is_default_sell INTEGER,
  is_default_buy INTEGER,
  is_archived INTEGER,
  ordinal INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
