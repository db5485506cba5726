-- 0083_operation_kind: operation kind.

ALTER TABLE operation ADD COLUMN kind INTEGER;
