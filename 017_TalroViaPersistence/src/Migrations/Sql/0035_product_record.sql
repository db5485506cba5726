-- 0035_product_record: product record.

-- Nothing to add: the tables and columns this step names are created with their tables.
