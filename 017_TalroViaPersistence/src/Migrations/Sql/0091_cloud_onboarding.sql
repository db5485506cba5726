-- 0091_cloud_onboarding: cloud onboarding.

-- Nothing to add: the tables and columns this step names are created with their tables.
