-- 0060_alert_acknowledgements: alert acknowledgements.

CREATE TABLE alert_acknowledgement (
  alert_id TEXT,
  subject_uid BLOB,
  occurrence INTEGER,
  actor_uid BLOB,
  count_seen INTEGER,
  acknowledged_at_utc INTEGER,
  PRIMARY KEY (alert_id, subject_uid, occurrence, actor_uid, count_seen)
);
