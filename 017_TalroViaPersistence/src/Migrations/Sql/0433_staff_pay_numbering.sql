-- 0433_staff_pay_numbering: staff pay numbering.

-- Nothing to add: the tables and columns this step names are created with their tables.
