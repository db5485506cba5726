-- 0009_numbering_series: numbering series.

CREATE TABLE numbering_series (
  prefix TEXT
);

CREATE TABLE numbering_counter (
  document_type INTEGER,
  branch_code TEXT,
  register_code TEXT,
  reset_rule INTEGER,
  first_business_day INTEGER,
  last_allocated INTEGER,
  device_ordinal INTEGER,
  PRIMARY KEY (document_type, branch_code, register_code)
);
