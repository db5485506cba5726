-- 0487_supplier_customer_seller: supplier customer seller.

ALTER TABLE supplier ADD COLUMN customer_seller INTEGER;
