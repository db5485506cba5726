-- 0404_usb_and_windows_print_targets: usb and windows print targets.

-- Nothing to add: the tables and columns this step names are created with their tables.
