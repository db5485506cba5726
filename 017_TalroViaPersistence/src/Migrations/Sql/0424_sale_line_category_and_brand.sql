-- 0424_sale_line_category_and_brand: sale line category and brand.

ALTER TABLE sale_line ADD COLUMN category_uid BLOB;

ALTER TABLE sale_line ADD COLUMN category_name TEXT;

ALTER TABLE sale_line ADD COLUMN brand_uid BLOB;

ALTER TABLE sale_line ADD COLUMN brand_name TEXT;
