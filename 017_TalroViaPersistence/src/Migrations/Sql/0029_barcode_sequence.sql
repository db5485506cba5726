-- 0029_barcode_sequence: barcode sequence.

-- Nothing to add: the tables and columns this step names are created with their tables.
