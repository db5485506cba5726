-- 0014_onboarding_state: onboarding state.

CREATE TABLE onboarding_state (
  id INTEGER PRIMARY KEY,
  current_step INTEGER,
  is_complete INTEGER,
  completed_at_utc INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE onboarding_step (
  step INTEGER PRIMARY KEY,
  status INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
