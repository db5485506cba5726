-- 0419_serial_attributes_and_adjustment_client_key: serial attributes and adjustment client key.

-- Nothing to add: the tables and columns this step names are created with their tables.
