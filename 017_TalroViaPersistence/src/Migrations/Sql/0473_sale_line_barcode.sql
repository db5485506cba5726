-- 0473_sale_line_barcode: sale line barcode.

ALTER TABLE sale_line ADD COLUMN barcode TEXT;
