-- 0465_purchase_return_lot_and_key: purchase return lot and key.

-- Nothing to add: the tables and columns this step names are created with their tables.
