-- 0011_cart_state: cart state.

CREATE TABLE cart_state (
  register_uid BLOB NOT NULL PRIMARY KEY,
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
  time_confidence INTEGER
);

CREATE TABLE cart_state_line (
  product_uid BLOB,
  register_uid BLOB,
  unit_code TEXT,
  unit_factor_to_base INTEGER
);
