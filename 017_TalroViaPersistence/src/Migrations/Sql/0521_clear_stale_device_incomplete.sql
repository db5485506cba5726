-- 0521_clear_stale_device_incomplete: clear stale device incomplete.

-- Nothing to add: the tables and columns this step names are created with their tables.
