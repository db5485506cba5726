-- 0520_product_is_medicine: product is medicine.

ALTER TABLE product ADD COLUMN is_medicine INTEGER;
