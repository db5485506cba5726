-- 0472_card_settlement: card settlement.

CREATE TABLE card_settlement (
  uid BLOB NOT NULL PRIMARY KEY,
  card_account_uid BLOB,
  card_account_name TEXT,
  bank_account_uid BLOB,
  bank_account_name TEXT,
  sale_day INTEGER,
  due_day INTEGER,
  gross_e4 INTEGER,
  fee_e4 INTEGER,
  fee_hundredths INTEGER,
  status INTEGER,
  reason TEXT,
  transfer_uid BLOB,
  actor_uid BLOB,
  branch_uid BLOB,
  settled_day INTEGER,
  device_ordinal INTEGER,
  occurred_at_utc INTEGER,
  sys_clock_utc INTEGER,
  boot_session_id TEXT,
  mono_ticks INTEGER,
  time_confidence INTEGER
);

CREATE TABLE card_settlement_item (
  ledger_uid BLOB,
  settlement_uid BLOB
);
