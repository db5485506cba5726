-- 0405_bluetooth_print_target: bluetooth print target.

-- Nothing to add: the tables and columns this step names are created with their tables.
