-- 0043_return_settlement: return settlement.

CREATE TABLE return_settlement (
  uid BLOB NOT NULL PRIMARY KEY,
  return_uid BLOB,
  line_no INTEGER,
  method_uid BLOB,
  method_name TEXT,
  method_class TEXT,
  amount_e4 INTEGER,
  reference TEXT
);
