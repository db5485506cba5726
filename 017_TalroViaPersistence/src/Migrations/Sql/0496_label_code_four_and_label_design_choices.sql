-- 0496_label_code_four_and_label_design_choices: label code four and label design choices.

-- Nothing to add: the tables and columns this step names are created with their tables.
