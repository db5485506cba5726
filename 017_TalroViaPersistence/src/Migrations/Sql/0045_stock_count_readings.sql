-- 0045_stock_count_readings: stock count readings.

CREATE TABLE stock_count_reading (
  uid BLOB NOT NULL PRIMARY KEY,
  line_uid BLOB,
  round INTEGER,
  sequence INTEGER,
  mode INTEGER,
  quantity_e6 INTEGER,
  counter_uid BLOB,
  recorded_at_utc TEXT
);
