-- 0503_purge_guards_honour_maintenance: purge guards honour maintenance.

-- No guard triggers exist for maintenance_guard to lower.
