-- 0052_stock_count_sections: stock count sections.

ALTER TABLE stock_count_line ADD COLUMN section TEXT;
