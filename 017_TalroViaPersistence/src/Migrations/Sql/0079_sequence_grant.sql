-- 0079_sequence_grant: sequence grant.

CREATE TABLE sequence_grant (
  branch_uid BLOB,
  holder_ordinal INTEGER,
  holder_epoch INTEGER,
  kind INTEGER,
  scope TEXT,
  generation INTEGER,
  block_start INTEGER,
  block_end INTEGER,
  consumed_through INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
