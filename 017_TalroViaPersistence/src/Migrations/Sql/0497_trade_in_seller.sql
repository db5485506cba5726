-- 0497_trade_in_seller: trade in seller.

CREATE TABLE trade_in_seller (
  uid BLOB NOT NULL PRIMARY KEY,
  bill_uid BLOB,
  customer_uid BLOB,
  supplier_uid BLOB,
  link_uid BLOB,
  user_uid BLOB,
  seller_json TEXT,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
