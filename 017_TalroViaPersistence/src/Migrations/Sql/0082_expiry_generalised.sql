-- 0082_expiry_generalised: expiry generalised.

CREATE INDEX ix_batch_product_expiry ON batch (product_uid, expires_on);
