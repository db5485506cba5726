-- 0447_party_link: party link.

CREATE TABLE party_link (
  customer_uid BLOB,
  supplier_uid BLOB,
  uid BLOB,
  user_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  PRIMARY KEY (customer_uid, supplier_uid)
);
