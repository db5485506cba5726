-- 0449_supplier_payment_key_and_credit: supplier payment key and credit.

-- Nothing to add: the tables and columns this step names are created with their tables.
