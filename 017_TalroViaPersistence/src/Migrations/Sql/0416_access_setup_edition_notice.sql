-- 0416_access_setup_edition_notice: access setup edition notice.

ALTER TABLE access_setup ADD COLUMN edition_notice_edition TEXT;

ALTER TABLE access_setup ADD COLUMN edition_notice_at_utc TEXT;
