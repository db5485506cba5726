-- 0037_password_minimum: password minimum.

-- Nothing to add: the tables and columns this step names are created with their tables.
