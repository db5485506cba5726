-- 0059_customer_code_sequence: customer code sequence.

-- Nothing to add: the tables and columns this step names are created with their tables.
