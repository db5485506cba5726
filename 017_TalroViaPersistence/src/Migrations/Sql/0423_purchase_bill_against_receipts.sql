-- 0423_purchase_bill_against_receipts: purchase bill against receipts.

CREATE TABLE purchase_bill_receipt (
  uid BLOB NOT NULL PRIMARY KEY,
  bill_uid BLOB,
  receipt_uid BLOB
);
