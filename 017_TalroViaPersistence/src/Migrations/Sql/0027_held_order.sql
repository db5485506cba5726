-- 0027_held_order: held order.

CREATE TABLE held_order (
  uid BLOB NOT NULL PRIMARY KEY,
  reference TEXT,
  name TEXT,
  held_by_uid BLOB,
  held_at_utc INTEGER,
  line_count INTEGER,
  total_e4 INTEGER,
  claimed_by_uid BLOB,
  owner_ordinal INTEGER,
  owner_epoch INTEGER,
  claim_fence INTEGER,
  register_uid BLOB,
  branch_uid BLOB,
  mode INTEGER,
  customer_display_name TEXT,
  customer_uid BLOB,
  group_uid BLOB,
  group_name TEXT,
  group_pct_e4 INTEGER,
  selected_line INTEGER,
  currency_code TEXT,
  currency_places INTEGER,
  rounding_mode INTEGER,
  discount_kind INTEGER,
  discount_value INTEGER,
  order_type INTEGER,
  salesperson_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  claimed_at_utc INTEGER
);

CREATE TABLE held_order_line (
  held_order_uid BLOB,
  product_uid BLOB,
  unit_code TEXT,
  unit_factor_to_base INTEGER
);
