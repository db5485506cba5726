-- 0417_customer_group_discount: customer group discount.

ALTER TABLE customer_group ADD COLUMN discount_pct_e4 INTEGER;
