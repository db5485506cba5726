-- 0516_purchase_order_cost_optional_supplier_optional: purchase order cost optional supplier optional.

ALTER TABLE purchase_order_line ADD COLUMN cost_unknown INTEGER;
