-- 0517_backup_record_before_restore_trigger: backup record before restore trigger.

-- backup_record carries trigger_kind from 0020; nothing more is needed.
