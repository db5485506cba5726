-- 0431_store_credit_expiry: store credit expiry.

ALTER TABLE store_credit_entry ADD COLUMN expires_at INTEGER;
