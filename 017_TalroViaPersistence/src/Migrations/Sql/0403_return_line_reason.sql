-- 0403_return_line_reason: return line reason.

ALTER TABLE return_line ADD COLUMN reason TEXT;
