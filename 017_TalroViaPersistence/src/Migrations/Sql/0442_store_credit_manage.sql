-- 0442_store_credit_manage: store credit manage.

-- Nothing to add: the tables and columns this step names are created with their tables.
