-- 0436_staff_pay_loans_basis_and_final_pay: staff pay loans basis and final pay.

CREATE TABLE staff_loan_line (
  delta_e4 INTEGER,
  loan_uid BLOB,
  staff_uid BLOB
);

CREATE TABLE staff_final_pay (
  uid BLOB NOT NULL PRIMARY KEY,
  advance_left_e4 INTEGER,
  last_day INTEGER,
  loan_left_e4 INTEGER,
  staff_uid BLOB
);
