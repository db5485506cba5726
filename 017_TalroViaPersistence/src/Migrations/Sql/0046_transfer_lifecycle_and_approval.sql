-- 0046_transfer_lifecycle_and_approval: transfer lifecycle and approval.

CREATE TABLE transfer_approval_rule (
  uid BLOB NOT NULL PRIMARY KEY,
  source_location_uid BLOB,
  destination_location_uid BLOB,
  mode INTEGER,
  minimum_value_e4 INTEGER,
  saved_by_uid BLOB,
  saved_at_utc INTEGER
);
