-- 0411_device_checkin: device checkin.

CREATE TABLE device_checkin (
  id INTEGER PRIMARY KEY,
  computer_number TEXT,
  revocation_epoch INTEGER,
  confirm_by_utc INTEGER,
  next_check_in_utc INTEGER,
  business_name TEXT,
  last_standing INTEGER,
  last_check_in_utc INTEGER,
  support_phone_e164 TEXT,
  support_whatsapp_e164 TEXT
);
