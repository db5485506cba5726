-- 0401_transaction_id_optional: transaction id optional.

-- Nothing to add: the tables and columns this step names are created with their tables.
