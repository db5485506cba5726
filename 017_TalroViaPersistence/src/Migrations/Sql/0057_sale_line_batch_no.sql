-- 0057_sale_line_batch_no: sale line batch no.

ALTER TABLE sale_line ADD COLUMN batch_no TEXT;
