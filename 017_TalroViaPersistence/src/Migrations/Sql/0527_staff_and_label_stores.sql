-- 0527_staff_and_label_stores: the columns and tables the user, staff-pay, label, telemetry and
-- money-transfer stores keep, which nothing created before.

ALTER TABLE app_user ADD COLUMN last_login_at_utc INTEGER;

CREATE TABLE label_design (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  body_json TEXT,
  is_active INTEGER,
  is_default INTEGER,
  revision INTEGER,
  updated_at_utc INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE label_stock (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  body_json TEXT,
  is_active INTEGER,
  is_default INTEGER,
  revision INTEGER,
  updated_at_utc INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE label_template (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  body_json TEXT,
  is_active INTEGER,
  is_default INTEGER,
  revision INTEGER,
  updated_at_utc INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE label_template_assignment (
  category_uid BLOB NOT NULL PRIMARY KEY,
  template_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE pay_holiday (
  uid BLOB NOT NULL PRIMARY KEY,
  name TEXT,
  first_day INTEGER,
  last_day INTEGER,
  added_by_uid BLOB,
  request_key BLOB,
  branch_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER
);
CREATE UNIQUE INDEX ux_pay_holiday_request_key ON pay_holiday (request_key);

CREATE TABLE pay_holiday_removal (
  uid BLOB NOT NULL PRIMARY KEY,
  holiday_uid BLOB NOT NULL UNIQUE,
  reason TEXT,
  removed_by_uid BLOB,
  branch_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER
);

ALTER TABLE attendance_mark ADD COLUMN uid BLOB;
ALTER TABLE attendance_mark ADD COLUMN status INTEGER;
ALTER TABLE attendance_mark ADD COLUMN note TEXT;
ALTER TABLE attendance_mark ADD COLUMN source INTEGER;
ALTER TABLE attendance_mark ADD COLUMN after_the_day INTEGER;
ALTER TABLE attendance_mark ADD COLUMN request_key BLOB;
ALTER TABLE attendance_mark ADD COLUMN branch_uid BLOB;
ALTER TABLE attendance_mark ADD COLUMN sys_clock_utc INTEGER;
ALTER TABLE attendance_mark ADD COLUMN time_confidence INTEGER;
ALTER TABLE attendance_mark ADD COLUMN device_ordinal INTEGER;
CREATE UNIQUE INDEX ux_attendance_mark_uid ON attendance_mark (uid);
CREATE INDEX ix_attendance_mark_day ON attendance_mark (staff_uid, day, revision);
CREATE INDEX ix_attendance_mark_request ON attendance_mark (request_key);

CREATE TABLE attendance_punch (
  uid BLOB NOT NULL PRIMARY KEY,
  staff_uid BLOB,
  day INTEGER,
  slot INTEGER,
  kind INTEGER,
  revision INTEGER,
  minute INTEGER,
  source INTEGER,
  after_the_day INTEGER,
  entered_by_uid BLOB,
  request_key BLOB,
  branch_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER
);
CREATE INDEX ix_attendance_punch_day ON attendance_punch (staff_uid, day, slot, kind, revision);
CREATE INDEX ix_attendance_punch_request ON attendance_punch (request_key);

ALTER TABLE staff_pay_basis ADD COLUMN uid BLOB;
ALTER TABLE staff_pay_basis ADD COLUMN staff_name TEXT;
ALTER TABLE staff_pay_basis ADD COLUMN revision INTEGER;
ALTER TABLE staff_pay_basis ADD COLUMN kind INTEGER;
ALTER TABLE staff_pay_basis ADD COLUMN amount_e4 INTEGER;
ALTER TABLE staff_pay_basis ADD COLUMN set_by_uid BLOB;
ALTER TABLE staff_pay_basis ADD COLUMN request_key BLOB;
ALTER TABLE staff_pay_basis ADD COLUMN branch_uid BLOB;
ALTER TABLE staff_pay_basis ADD COLUMN occurred_at_utc INTEGER;
ALTER TABLE staff_pay_basis ADD COLUMN business_day INTEGER;
ALTER TABLE staff_pay_basis ADD COLUMN sys_clock_utc INTEGER;
ALTER TABLE staff_pay_basis ADD COLUMN time_confidence INTEGER;
ALTER TABLE staff_pay_basis ADD COLUMN device_ordinal INTEGER;
CREATE UNIQUE INDEX ux_staff_pay_basis_uid ON staff_pay_basis (uid);
CREATE INDEX ix_staff_pay_basis_staff ON staff_pay_basis (staff_uid, effective_from, revision);

CREATE TABLE staff_pay_profile (
  uid BLOB NOT NULL PRIMARY KEY,
  staff_uid BLOB,
  revision INTEGER,
  weekly_off_days TEXT,
  standard_minutes INTEGER,
  shift_start_minute INTEGER,
  overtime_multiplier TEXT,
  overtime_per_hour_e4 INTEGER,
  pays_week_offs_and_holidays INTEGER,
  set_by_uid BLOB,
  request_key BLOB,
  branch_uid BLOB,
  occurred_at_utc INTEGER,
  business_day INTEGER,
  sys_clock_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER
);
CREATE INDEX ix_staff_pay_profile_staff ON staff_pay_profile (staff_uid, revision);

CREATE TABLE cloud_telemetry_state (
  id INTEGER PRIMARY KEY,
  collection_started_at_utc INTEGER,
  last_snapshot_day INTEGER
);

ALTER TABLE cloud_device_event_outbox ADD COLUMN event_id BLOB;
ALTER TABLE cloud_device_event_outbox ADD COLUMN event_type INTEGER;
ALTER TABLE cloud_device_event_outbox ADD COLUMN payload_json TEXT;
ALTER TABLE cloud_device_event_outbox ADD COLUMN occurred_at_utc INTEGER;
ALTER TABLE cloud_device_event_outbox ADD COLUMN attempts INTEGER NOT NULL DEFAULT 0;
ALTER TABLE cloud_device_event_outbox ADD COLUMN next_eligible_at_utc INTEGER;
CREATE UNIQUE INDEX ux_cloud_device_event_outbox_id ON cloud_device_event_outbox (event_id);

ALTER TABLE cloud_analytics_record_outbox ADD COLUMN record_id BLOB;
ALTER TABLE cloud_analytics_record_outbox ADD COLUMN business_day INTEGER;
ALTER TABLE cloud_analytics_record_outbox ADD COLUMN body_json TEXT;
ALTER TABLE cloud_analytics_record_outbox ADD COLUMN batch_id BLOB;
ALTER TABLE cloud_analytics_record_outbox ADD COLUMN created_at_utc INTEGER;
CREATE UNIQUE INDEX ux_cloud_analytics_record_outbox_id ON cloud_analytics_record_outbox (record_id);

ALTER TABLE cloud_analytics_batch_outbox ADD COLUMN batch_id BLOB;
ALTER TABLE cloud_analytics_batch_outbox ADD COLUMN body_json TEXT;
ALTER TABLE cloud_analytics_batch_outbox ADD COLUMN attempts INTEGER NOT NULL DEFAULT 0;
ALTER TABLE cloud_analytics_batch_outbox ADD COLUMN next_eligible_at_utc INTEGER;
CREATE UNIQUE INDEX ux_cloud_analytics_batch_outbox_id ON cloud_analytics_batch_outbox (batch_id);

ALTER TABLE device ADD COLUMN last_seen_at_utc INTEGER;

CREATE TABLE device_revocation (
  device_uid BLOB NOT NULL PRIMARY KEY,
  branch_uid BLOB,
  install_epoch INTEGER,
  received_at_utc INTEGER,
  time_confidence INTEGER,
  device_ordinal INTEGER
);
