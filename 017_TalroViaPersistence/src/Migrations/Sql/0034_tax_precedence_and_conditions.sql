-- 0034_tax_precedence_and_conditions: tax precedence and conditions.

-- Nothing to add: the tables and columns this step names are created with their tables.
