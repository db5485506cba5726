-- 0499_mrp_ceiling: mrp ceiling.

-- Nothing to add: the tables and columns this step names are created with their tables.
