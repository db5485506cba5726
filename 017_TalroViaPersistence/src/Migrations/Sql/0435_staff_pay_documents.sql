-- 0435_staff_pay_documents: staff pay documents.

CREATE TABLE payslip (
  uid BLOB NOT NULL PRIMARY KEY,
  additions_e4 INTEGER,
  basis_amount_e4 INTEGER,
  basis_from INTEGER,
  basis_kind INTEGER,
  business_day INTEGER,
  business_number INTEGER,
  commission_e4 INTEGER,
  corrections_e4 INTEGER,
  deductions_e4 INTEGER,
  document_number TEXT,
  earned_e4 INTEGER,
  from_day INTEGER,
  instalment_e4 INTEGER,
  made_by_uid BLOB,
  net_e4 INTEGER,
  occurred_at_utc INTEGER,
  overtime_multiplier INTEGER,
  overtime_per_hour_e4 INTEGER,
  recovered_e4 INTEGER,
  staff_name TEXT,
  staff_uid BLOB,
  to_day INTEGER
);

CREATE TABLE payslip_day (
  day INTEGER,
  exit_missing INTEGER,
  is_holiday INTEGER,
  is_week_off INTEGER,
  minutes INTEGER,
  not_marked_paid INTEGER,
  payslip_uid BLOB,
  purpose INTEGER,
  status INTEGER
);

CREATE TABLE payslip_line (
  adjustment_e4 INTEGER,
  amount_e4 INTEGER,
  commission_earned_count INTEGER,
  commission_earned_e4 INTEGER,
  commission_reversed_count INTEGER,
  commission_reversed_e4 INTEGER,
  days_x100 INTEGER,
  divisor INTEGER,
  earlier_shares_e4 INTEGER,
  from_day INTEGER,
  is_completion INTEGER,
  kind INTEGER,
  label TEXT,
  minutes INTEGER,
  multiplier INTEGER,
  note TEXT,
  now_status TEXT,
  origin INTEGER,
  payslip_uid BLOB,
  period_start INTEGER,
  period_working_days INTEGER,
  rate INTEGER,
  salary_e4 INTEGER,
  seq INTEGER,
  split_days_in_month INTEGER,
  split_mode INTEGER,
  split_value TEXT,
  split_weekly_days INTEGER,
  to_day INTEGER,
  was_status TEXT,
  working_days INTEGER
);

CREATE TABLE payslip_void (
  uid BLOB NOT NULL PRIMARY KEY,
  business_day INTEGER,
  occurred_at_utc INTEGER,
  payslip_number TEXT,
  payslip_uid BLOB,
  reason TEXT,
  reclassified_e4 INTEGER,
  staff_name TEXT,
  staff_uid BLOB,
  voided_by_uid BLOB
);

CREATE TABLE staff_advance (
  uid BLOB NOT NULL PRIMARY KEY,
  account_name TEXT,
  account_uid BLOB,
  amount_e4 INTEGER,
  business_day INTEGER,
  business_number INTEGER,
  document_number TEXT,
  given_by_uid BLOB,
  note TEXT,
  occurred_at_utc INTEGER,
  staff_name TEXT,
  staff_uid BLOB
);

CREATE TABLE staff_loan (
  uid BLOB NOT NULL PRIMARY KEY,
  account_name TEXT,
  account_uid BLOB,
  amount_e4 INTEGER,
  business_day INTEGER,
  document_number TEXT,
  given_by_uid BLOB,
  instalment_e4 INTEGER,
  note TEXT,
  occurred_at_utc INTEGER,
  staff_name TEXT,
  staff_uid BLOB,
  starts_on INTEGER
);

CREATE TABLE staff_loan_instalment (
  instalment_e4 INTEGER,
  loan_uid BLOB,
  revision INTEGER
);

CREATE TABLE staff_pay_entry (
  uid BLOB NOT NULL PRIMARY KEY,
  business_day INTEGER,
  entered_by_uid BLOB,
  instalment_e4 INTEGER,
  kind INTEGER,
  loan_e4 INTEGER,
  staff_name TEXT,
  staff_uid BLOB
);

CREATE TABLE staff_pay_line (
  advance_delta_e4 INTEGER,
  business_day INTEGER,
  document_uid BLOB,
  loan_delta_e4 INTEGER,
  owed_delta_e4 INTEGER,
  staff_uid BLOB
);

CREATE TABLE staff_payment (
  uid BLOB NOT NULL PRIMARY KEY,
  account_name TEXT,
  account_uid BLOB,
  advance_part_e4 INTEGER,
  amount_e4 INTEGER,
  business_day INTEGER,
  document_number TEXT,
  occurred_at_utc INTEGER,
  owed_part_e4 INTEGER,
  paid_by_uid BLOB,
  payslip_uid BLOB,
  staff_name TEXT,
  staff_uid BLOB
);
