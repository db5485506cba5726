-- 0488_trade_in: trade in.

CREATE TABLE trade_in (
  uid BLOB NOT NULL PRIMARY KEY,
  sale_uid BLOB,
  position INTEGER,
  serial_uid BLOB,
  product_uid BLOB,
  seller_customer_uid BLOB,
  seller_supplier_uid BLOB,
  bill_uid BLOB,
  settlement_payment_uid BLOB,
  payout_payment_uid BLOB,
  value_e4 INTEGER,
  applied_e4 INTEGER,
  payout_e4 INTEGER,
  payout_account_uid BLOB,
  approved_by_uid BLOB,
  created_at_utc INTEGER
);
