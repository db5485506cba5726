-- 0524_basket_line_discount_choice: basket line discount choice.

-- Nothing to add: the tables and columns this step names are created with their tables.
