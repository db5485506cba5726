-- 0038_payment_method_shortcut: payment method shortcut.

-- Nothing to add: the tables and columns this step names are created with their tables.
