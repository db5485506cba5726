-- 0089_cost_fold_horizon: cost fold horizon.

CREATE TABLE cost_fold_horizon (
  run_uid BLOB NOT NULL PRIMARY KEY,
  replay_inputs INTEGER
);
