-- 0474_promotions: promotions.

CREATE TABLE promotion (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  description TEXT,
  kind INTEGER,
  scaled_percentage INTEGER,
  amount_e4 INTEGER,
  starts_day INTEGER,
  ends_day INTEGER,
  state INTEGER,
  stopped_day INTEGER,
  is_archived INTEGER,
  created_by_uid BLOB,
  created_at_utc INTEGER,
  updated_by_uid BLOB,
  updated_at_utc INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE promotion_product (
  uid BLOB NOT NULL PRIMARY KEY,
  promotion_uid BLOB,
  product_uid BLOB,
  is_removed INTEGER,
  user_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
