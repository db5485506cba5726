-- 0044_register_session_approval: register session approval.

-- Nothing to add: the tables and columns this step names are created with their tables.
