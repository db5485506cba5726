-- 0415_access_setup_computer_name: access setup computer name.

-- Nothing to add: the tables and columns this step names are created with their tables.
