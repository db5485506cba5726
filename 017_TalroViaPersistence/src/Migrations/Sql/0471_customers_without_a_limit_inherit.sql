-- 0471_customers_without_a_limit_inherit: customers without a limit inherit.

-- Nothing to add: the tables and columns this step names are created with their tables.
