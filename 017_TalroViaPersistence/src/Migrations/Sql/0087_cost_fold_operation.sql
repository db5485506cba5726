-- 0087_cost_fold_operation: cost fold operation.

-- Nothing to add: the tables and columns this step names are created with their tables.
