-- 0504_commission_amount_per_sale: commission amount per sale.

ALTER TABLE app_user ADD COLUMN commission_flat_e4 INTEGER;
