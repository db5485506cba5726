-- 0428_account_identity: account identity.

-- Nothing to add: the tables and columns this step names are created with their tables.
