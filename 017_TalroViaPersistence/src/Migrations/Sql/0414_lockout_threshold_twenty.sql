-- 0414_lockout_threshold_twenty: lockout threshold twenty.

-- Nothing to add: the tables and columns this step names are created with their tables.
