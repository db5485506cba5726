-- 0486_product_mrp: product mrp.

ALTER TABLE product ADD COLUMN mrp_e4 INTEGER;

ALTER TABLE sale_line ADD COLUMN mrp_e4 INTEGER;
