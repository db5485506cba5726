-- 0522_basket_line_below_minimum_authorisation: basket line below minimum authorisation.

-- Nothing to add: the tables and columns this step names are created with their tables.
