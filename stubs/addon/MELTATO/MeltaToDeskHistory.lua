-- Stand-in for the MELTATO history file, empty until the synchronizer writes it.
-- Public history is supplied by the synchronizer.
MeltaToDeskHistory = MeltaToDeskHistory or {}
