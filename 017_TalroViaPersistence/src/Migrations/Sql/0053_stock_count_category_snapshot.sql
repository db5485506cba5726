-- 0053_stock_count_category_snapshot: stock count category snapshot.

ALTER TABLE stock_count_line ADD COLUMN category_uid BLOB;

ALTER TABLE stock_count_line ADD COLUMN category_name TEXT;
