-- 0508_bulk_edit_speed_indexes: bulk edit speed indexes.

-- Nothing to add: the tables and columns this step names are created with their tables.
