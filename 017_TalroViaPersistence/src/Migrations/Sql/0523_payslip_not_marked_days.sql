-- 0523_payslip_not_marked_days: payslip not marked days.

ALTER TABLE payslip_line ADD COLUMN not_marked_days_x100 INTEGER;

ALTER TABLE payslip_line ADD COLUMN not_marked_e4 INTEGER;
