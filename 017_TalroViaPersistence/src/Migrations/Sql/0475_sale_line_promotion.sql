-- 0475_sale_line_promotion: sale line promotion.

ALTER TABLE sale_line ADD COLUMN promotion_uid BLOB;

ALTER TABLE sale_line ADD COLUMN promotion_discount_e4 INTEGER;

ALTER TABLE sale_line ADD COLUMN promotion_name TEXT;

ALTER TABLE sale_line ADD COLUMN promotion_kind INTEGER;

ALTER TABLE sale_line ADD COLUMN promotion_value_e4 INTEGER;

ALTER TABLE sale_line ADD COLUMN promotion_floor_e4 INTEGER;

ALTER TABLE sale_line ADD COLUMN promotion_ends_day INTEGER;
