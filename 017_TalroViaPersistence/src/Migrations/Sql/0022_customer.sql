-- 0022_customer: customer.

CREATE TABLE customer (
  uid BLOB NOT NULL PRIMARY KEY,
  code TEXT,
  name TEXT,
  name_urdu TEXT,
  email TEXT,
  cnic TEXT,
  ntn TEXT,
  group_uid BLOB,
  price_list_uid BLOB,
  note TEXT,
  search_terms TEXT,
  is_credit_blocked INTEGER,
  is_walk_in INTEGER,
  status INTEGER,
  credit_limit_e4 INTEGER,
  credit_period_days INTEGER,
  credit_breach_policy INTEGER,
  tax_group_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE customer_phone (
  uid BLOB NOT NULL PRIMARY KEY,
  customer_uid BLOB,
  typed TEXT,
  canonical TEXT,
  is_primary INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE customer_address (
  uid BLOB NOT NULL PRIMARY KEY,
  customer_uid BLOB,
  line TEXT,
  area TEXT,
  city TEXT,
  landmark TEXT,
  is_delivery INTEGER,
  boot_session_id TEXT,
  device_ordinal INTEGER,
  mono_ticks INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER
);

CREATE TABLE customer_group (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  name_urdu TEXT,
  default_price_list_uid BLOB,
  is_archived INTEGER,
  tax_group_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
