-- 0476_devices_cost_and_facts: devices cost and facts.

-- Nothing to add: the tables and columns this step names are created with their tables.
