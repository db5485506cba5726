-- 0470_alert_open_and_history: alert open and history.

CREATE TABLE alert_open (
  alert_id TEXT,
  subject_uid BLOB,
  since_utc TEXT,
  last_count INTEGER,
  peak_count INTEGER,
  PRIMARY KEY (alert_id, subject_uid)
);

CREATE TABLE alert_history (
  alert_id TEXT,
  subject_uid BLOB,
  raised_at_utc INTEGER,
  fixed_at_utc INTEGER,
  peak_count INTEGER,
  PRIMARY KEY (alert_id, subject_uid, raised_at_utc)
);
