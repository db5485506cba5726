-- 0528_staff_pay_document_store: the columns the pay documents are written and read back with.

ALTER TABLE payslip ADD COLUMN request_key BLOB;
ALTER TABLE payslip ADD COLUMN branch_uid BLOB;
CREATE INDEX ix_payslip_request ON payslip (request_key);
CREATE INDEX ix_payslip_staff ON payslip (staff_uid, business_number);

ALTER TABLE staff_payment ADD COLUMN request_key BLOB;
ALTER TABLE staff_payment ADD COLUMN business_number INTEGER;
CREATE INDEX ix_staff_payment_request ON staff_payment (request_key);

ALTER TABLE staff_advance ADD COLUMN request_key BLOB;
CREATE INDEX ix_staff_advance_request ON staff_advance (request_key);

ALTER TABLE staff_loan ADD COLUMN request_key BLOB;
ALTER TABLE staff_loan ADD COLUMN business_number INTEGER;
CREATE INDEX ix_staff_loan_request ON staff_loan (request_key);

ALTER TABLE staff_loan_instalment ADD COLUMN uid BLOB;
ALTER TABLE staff_loan_instalment ADD COLUMN request_key BLOB;
ALTER TABLE staff_loan_instalment ADD COLUMN set_by_uid BLOB;
ALTER TABLE staff_loan_instalment ADD COLUMN occurred_at_utc INTEGER;
ALTER TABLE staff_loan_instalment ADD COLUMN business_day INTEGER;
CREATE INDEX ix_staff_loan_instalment_request ON staff_loan_instalment (request_key);

ALTER TABLE staff_pay_entry ADD COLUMN amount_e4 INTEGER;
ALTER TABLE staff_pay_entry ADD COLUMN owed_e4 INTEGER;
ALTER TABLE staff_pay_entry ADD COLUMN advance_e4 INTEGER;
ALTER TABLE staff_pay_entry ADD COLUMN account_uid BLOB;
ALTER TABLE staff_pay_entry ADD COLUMN account_name TEXT;
ALTER TABLE staff_pay_entry ADD COLUMN note TEXT;
ALTER TABLE staff_pay_entry ADD COLUMN occurred_at_utc INTEGER;
ALTER TABLE staff_pay_entry ADD COLUMN request_key BLOB;
CREATE INDEX ix_staff_pay_entry_request ON staff_pay_entry (request_key);

ALTER TABLE staff_pay_line ADD COLUMN entry_type INTEGER;
ALTER TABLE staff_pay_line ADD COLUMN document_type INTEGER;
ALTER TABLE staff_pay_line ADD COLUMN amount_e4 INTEGER;
ALTER TABLE staff_pay_line ADD COLUMN account_name TEXT;
ALTER TABLE staff_pay_line ADD COLUMN by_uid BLOB;
ALTER TABLE staff_pay_line ADD COLUMN occurred_at_utc INTEGER;
CREATE INDEX ix_staff_pay_line_staff ON staff_pay_line (staff_uid);
CREATE INDEX ix_staff_pay_line_document ON staff_pay_line (document_uid);

ALTER TABLE staff_loan_line ADD COLUMN document_uid BLOB;

ALTER TABLE staff_final_pay ADD COLUMN request_key BLOB;
ALTER TABLE staff_final_pay ADD COLUMN made_by_uid BLOB;
ALTER TABLE staff_final_pay ADD COLUMN occurred_at_utc INTEGER;
ALTER TABLE staff_final_pay ADD COLUMN business_day INTEGER;

CREATE UNIQUE INDEX ux_payslip_void_payslip ON payslip_void (payslip_uid);
