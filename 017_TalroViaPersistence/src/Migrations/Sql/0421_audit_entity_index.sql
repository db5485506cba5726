-- 0421_audit_entity_index: audit entity index.

CREATE INDEX ix_audit_entity ON audit (entity_type, entity_uid);
