-- 0446_customer_group_credit_limit: customer group credit limit.

ALTER TABLE customer_group ADD COLUMN credit_limit_e4 INTEGER;
