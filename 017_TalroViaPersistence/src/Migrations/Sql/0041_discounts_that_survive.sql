-- 0041_discounts_that_survive: discounts that survive.

-- Nothing to add: the tables and columns this step names are created with their tables.
