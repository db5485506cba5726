-- 0495_return_without_receipt: return without receipt.

ALTER TABLE return_document ADD COLUMN is_without_invoice INTEGER;
