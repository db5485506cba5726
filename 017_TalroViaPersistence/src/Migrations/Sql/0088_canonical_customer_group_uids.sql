-- 0088_canonical_customer_group_uids: canonical customer group uids.

-- Nothing to add: the tables and columns this step names are created with their tables.
