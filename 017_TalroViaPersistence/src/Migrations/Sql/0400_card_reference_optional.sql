-- 0400_card_reference_optional: card reference optional.

-- Nothing to add: the tables and columns this step names are created with their tables.
