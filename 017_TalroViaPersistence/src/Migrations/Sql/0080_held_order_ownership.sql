-- 0080_held_order_ownership: held order ownership.

-- Nothing to add: the tables and columns this step names are created with their tables.
