-- 0481_device_register_travels: device register travels.

-- Nothing to add: the tables and columns this step names are created with their tables.
