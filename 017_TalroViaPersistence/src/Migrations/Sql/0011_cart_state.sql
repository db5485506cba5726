-- 0011_cart_state: cart state.

CREATE TABLE cart_state (
  register_uid BLOB NOT NULL PRIMARY KEY
);

CREATE TABLE cart_state_line (
  product_uid BLOB,
  unit_code TEXT,
  unit_factor_to_base INTEGER
);
