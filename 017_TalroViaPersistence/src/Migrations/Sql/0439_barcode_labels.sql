-- 0439_barcode_labels: barcode labels.

-- Nothing to add: the tables and columns this step names are created with their tables.
