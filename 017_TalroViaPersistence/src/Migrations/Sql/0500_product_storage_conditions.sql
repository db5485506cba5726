-- 0500_product_storage_conditions: product storage conditions.

ALTER TABLE product ADD COLUMN storage_conditions TEXT;
