-- 0482_basket_device_lines: basket device lines.

-- Nothing to add: the tables and columns this step names are created with their tables.
