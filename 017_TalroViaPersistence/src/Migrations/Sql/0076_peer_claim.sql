-- 0076_peer_claim: peer claim.

CREATE TABLE peer_claim (
  stream_device_ordinal INTEGER,
  stream_install_epoch INTEGER,
  source_device_ordinal INTEGER,
  claimed_latest_seq INTEGER,
  outbox_depth INTEGER,
  claimed_at_utc INTEGER,
  PRIMARY KEY (stream_device_ordinal, stream_install_epoch, source_device_ordinal)
);
