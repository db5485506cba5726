-- 0467_customer_refund_travels: customer refund travels.

-- Nothing to add: the tables and columns this step names are created with their tables.
