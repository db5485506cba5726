-- 0466_sync_resolution_product_clash: sync resolution product clash.

-- Nothing to add: the tables and columns this step names are created with their tables.
