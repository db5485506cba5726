-- 0480_purchase_units: purchase units.

CREATE TABLE goods_receipt_line_unit (
  line_uid BLOB,
  serial_uid BLOB,
  unit_facts_json TEXT,
  PRIMARY KEY (line_uid, serial_uid)
);
