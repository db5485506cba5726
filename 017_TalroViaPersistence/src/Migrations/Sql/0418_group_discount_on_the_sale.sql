-- 0418_group_discount_on_the_sale: group discount on the sale.

ALTER TABLE sale ADD COLUMN group_discount_e4 INTEGER;

ALTER TABLE sale ADD COLUMN customer_group_uid BLOB;

ALTER TABLE sale ADD COLUMN customer_group_name TEXT;

ALTER TABLE sale ADD COLUMN group_discount_pct_e4 INTEGER;

ALTER TABLE sale_line ADD COLUMN group_discount_e4 INTEGER;

ALTER TABLE sale_line ADD COLUMN group_price_source INTEGER;
