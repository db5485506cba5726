-- 0493_commission_in_pay: commission in pay.

CREATE TABLE sales_commission_settlement (
  uid BLOB NOT NULL PRIMARY KEY,
  entry_uid BLOB,
  payslip_uid BLOB,
  staff_uid BLOB,
  kind INTEGER,
  amount_e4 INTEGER,
  entry_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER
);
