-- 0469_alert_seen_per_person: alert seen per person.

-- Nothing to add: the tables and columns this step names are created with their tables.
