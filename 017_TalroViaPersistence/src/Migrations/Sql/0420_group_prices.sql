-- 0420_group_prices: group prices.

CREATE TABLE group_price (
  group_uid BLOB,
  product_uid BLOB,
  price_e4 INTEGER,
  updated_at_utc INTEGER,
  PRIMARY KEY (group_uid, product_uid)
);
