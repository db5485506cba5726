-- 0085_food_service_order: food service order.

-- Nothing to add: the tables and columns this step names are created with their tables.
