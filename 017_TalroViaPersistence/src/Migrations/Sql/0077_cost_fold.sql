-- 0077_cost_fold: cost fold.

CREATE TABLE cost_fold_run (
  uid BLOB NOT NULL PRIMARY KEY,
  business_day INTEGER,
  generation INTEGER,
  device_ordinal INTEGER,
  install_epoch INTEGER,
  outcome INTEGER,
  sale_count INTEGER,
  movement_count INTEGER,
  uncosted_count INTEGER,
  folded_cost_e4 INTEGER,
  posted_delta_e4 INTEGER,
  awaiting_terminals INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER,
  operation_uid BLOB
);

CREATE TABLE cost_fold_line (
  run_uid BLOB
);
