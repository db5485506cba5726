-- 0086_sale_line_warranty_snapshot: sale line warranty snapshot.

ALTER TABLE sale_line ADD COLUMN warranty_months INTEGER;

ALTER TABLE sale_line ADD COLUMN warranty_json TEXT;
