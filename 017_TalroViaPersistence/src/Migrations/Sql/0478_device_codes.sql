-- 0478_device_codes: device codes.

CREATE TABLE serial_code (
  serial_uid BLOB,
  code TEXT,
  kind INTEGER,
  position INTEGER
);

CREATE UNIQUE INDEX ux_serial_code ON serial_code (code);
