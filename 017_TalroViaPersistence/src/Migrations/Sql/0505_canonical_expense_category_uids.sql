-- 0505_canonical_expense_category_uids: canonical expense category uids.

-- Nothing to add: the tables and columns this step names are created with their tables.
