-- 0490_size_label_code: size label code.

ALTER TABLE product_attribute_value ADD COLUMN label_code TEXT;
