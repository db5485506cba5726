-- 0413_user_credential_branch_origin: user credential branch origin.

-- Nothing to add: the tables and columns this step names are created with their tables.
