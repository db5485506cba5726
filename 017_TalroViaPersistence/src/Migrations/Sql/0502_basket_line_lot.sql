-- 0502_basket_line_lot: basket line lot.

-- Nothing to add: the tables and columns this step names are created with their tables.
