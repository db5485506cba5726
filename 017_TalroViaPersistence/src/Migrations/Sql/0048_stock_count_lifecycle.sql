-- 0048_stock_count_lifecycle: stock count lifecycle.

-- Nothing to add: the tables and columns this step names are created with their tables.
