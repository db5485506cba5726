-- 0410_user_pin_default: user pin default.

ALTER TABLE app_user ADD COLUMN pin_default INTEGER;
