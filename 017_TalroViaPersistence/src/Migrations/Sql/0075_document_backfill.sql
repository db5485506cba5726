-- 0075_document_backfill: document backfill.

CREATE TABLE sync_backfill (
  attempts INTEGER,
  from_seq INTEGER,
  next_seq INTEGER,
  peer_device_ordinal INTEGER,
  peer_install_epoch INTEGER,
  started_at_utc INTEGER,
  through_seq INTEGER,
  updated_at_utc INTEGER
);
