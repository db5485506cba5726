-- 0090_cost_fold_input_effect: cost fold input effect.

CREATE TABLE cost_fold_input (
  run_uid BLOB,
  stock_ledger_uid BLOB,
  cost_effect_e4 INTEGER
);
