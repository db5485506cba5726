-- 0440_customer_group_colour: customer group colour.

ALTER TABLE customer_group ADD COLUMN colour TEXT;
