-- 0408_licence_binding_before_its_business: licence binding before its business.

-- Nothing to add: the tables and columns this step names are created with their tables.
