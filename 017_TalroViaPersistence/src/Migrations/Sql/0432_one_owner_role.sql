-- 0432_one_owner_role: one owner role.

-- Nothing to add: the tables and columns this step names are created with their tables.
