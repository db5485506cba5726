-- 0464_expense_cash_movement: expense cash movement.

ALTER TABLE expense ADD COLUMN cash_movement_uid BLOB;
