-- 0519_datastore_highest_edition: datastore highest edition.

ALTER TABLE datastore_edition ADD COLUMN highest_edition TEXT;
