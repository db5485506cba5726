-- 0081_unit_class: unit class.

ALTER TABLE unit ADD COLUMN class INTEGER;
