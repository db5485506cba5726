-- 0019_print_job_enqueue_order: print job enqueue order.

-- Nothing to add: the tables and columns this step names are created with their tables.
