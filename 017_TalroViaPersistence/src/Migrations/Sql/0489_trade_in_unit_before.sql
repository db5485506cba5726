-- 0489_trade_in_unit_before: trade in unit before.

ALTER TABLE trade_in ADD COLUMN unit_before_json TEXT;
