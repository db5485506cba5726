-- 0094_held_order_claim: held order claim.

CREATE TABLE held_order_claim (
  held_order_uid BLOB NOT NULL PRIMARY KEY,
  holder_ordinal INTEGER,
  holder_epoch INTEGER,
  holder_user_uid BLOB,
  fence INTEGER,
  branch_uid BLOB,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);
