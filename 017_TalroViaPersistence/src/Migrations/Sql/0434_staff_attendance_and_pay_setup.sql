-- 0434_staff_attendance_and_pay_setup: staff attendance and pay setup.

CREATE TABLE attendance_mark (
  business_day INTEGER,
  day INTEGER,
  marked_by_uid BLOB,
  occurred_at_utc INTEGER,
  revision INTEGER,
  staff_uid BLOB
);

CREATE TABLE staff_pay_basis (
  effective_from INTEGER,
  staff_uid BLOB
);
