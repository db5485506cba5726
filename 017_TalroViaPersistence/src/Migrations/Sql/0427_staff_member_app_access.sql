-- 0427_staff_member_app_access: staff member app access.

ALTER TABLE app_user ADD COLUMN has_app_access INTEGER;

ALTER TABLE app_user ADD COLUMN job_title TEXT;
