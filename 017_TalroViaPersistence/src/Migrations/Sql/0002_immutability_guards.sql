-- 0002_immutability_guards: immutability guards.

-- No guard triggers: nothing in the program expects one to refuse a write.
