-- 0017_cart_state_base_unit_precision: cart state base unit precision.

-- Nothing to add: the tables and columns this step names are created with their tables.
