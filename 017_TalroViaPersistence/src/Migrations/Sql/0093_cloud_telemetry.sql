-- 0093_cloud_telemetry: cloud telemetry.

CREATE TABLE cloud_analytics_batch_outbox (
  expires_at_utc INTEGER
);

CREATE TABLE cloud_analytics_record_outbox (
  expires_at_utc INTEGER
);

CREATE TABLE cloud_device_event_outbox (
  expires_at_utc INTEGER
);
