-- 0483_device_cost_correction_event: device cost correction event.

-- Nothing to add: the tables and columns this step names are created with their tables.
