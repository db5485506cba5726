-- 0484_warranty_cover_for: warranty cover for.

-- Nothing to add: the tables and columns this step names are created with their tables.
