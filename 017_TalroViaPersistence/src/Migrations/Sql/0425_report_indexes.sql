-- 0425_report_indexes: report indexes.

-- Nothing to add: the tables and columns this step names are created with their tables.
