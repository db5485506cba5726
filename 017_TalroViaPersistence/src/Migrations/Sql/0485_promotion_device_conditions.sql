-- 0485_promotion_device_conditions: promotion device conditions.

ALTER TABLE promotion ADD COLUMN device_conditions INTEGER;
