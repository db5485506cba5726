-- 0420_group_prices: group prices.

CREATE TABLE group_price (
  group_uid BLOB,
  product_uid BLOB,
  price_e4 INTEGER,
  updated_at_utc INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  PRIMARY KEY (group_uid, product_uid)
);
