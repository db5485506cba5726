-- 0013_payment_methods: payment methods.

CREATE TABLE payment_method (
  uid BLOB NOT NULL PRIMARY KEY,
  code TEXT
);
