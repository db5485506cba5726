-- 0058_credit_terms_and_approvals: credit terms and approvals.

CREATE TABLE credit_term_revision (
  uid BLOB NOT NULL PRIMARY KEY,
  sale_uid BLOB,
  previous_due INTEGER,
  revised_due INTEGER,
  reason TEXT,
  user_uid BLOB,
  branch_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE credit_approval (
  uid BLOB NOT NULL PRIMARY KEY,
  sale_uid BLOB,
  customer_uid BLOB,
  approver_uid BLOB,
  requester_uid BLOB,
  approved_amount_e4 INTEGER,
  resulting_balance_e4 INTEGER,
  limit_at_approval_e4 INTEGER,
  reason TEXT,
  branch_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
