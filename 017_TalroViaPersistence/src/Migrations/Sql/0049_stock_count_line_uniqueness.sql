-- 0049_stock_count_line_uniqueness: stock count line uniqueness.

-- Nothing to add: the tables and columns this step names are created with their tables.
