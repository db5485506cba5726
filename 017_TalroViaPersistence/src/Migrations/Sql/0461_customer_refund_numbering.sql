-- 0461_customer_refund_numbering: customer refund numbering.

-- Nothing to add: the tables and columns this step names are created with their tables.
