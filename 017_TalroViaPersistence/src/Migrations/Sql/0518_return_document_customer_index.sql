-- 0518_return_document_customer_index: return document customer index.

CREATE INDEX ix_return_document_customer ON return_document (customer_uid);
