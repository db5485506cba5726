-- 0013_payment_methods: payment methods.

CREATE TABLE payment_method (
  uid BLOB NOT NULL PRIMARY KEY,
  code TEXT,
  name_key TEXT,
  custom_name TEXT,
  behaviour_class INTEGER,
  opens_drawer INTEGER,
  permits_change INTEGER,
  permits_over_tender INTEGER,
  requires_reference INTEGER,
  account_code INTEGER,
  account_uid BLOB,
  account_name TEXT,
  requires_approval INTEGER,
  surcharge_rule INTEGER,
  display_order INTEGER,
  shortcut_token INTEGER,
  is_enabled INTEGER,
  is_archived INTEGER,
  reference_fields INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
