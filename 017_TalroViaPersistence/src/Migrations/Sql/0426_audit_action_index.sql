-- 0426_audit_action_index: audit action index.

CREATE INDEX ix_audit_action ON audit (action);
