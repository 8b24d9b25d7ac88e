-- Stand-in for the MELTATO reference price file, empty until the synchronizer writes it.
-- Public reference prices are supplied by the synchronizer.
MeltaToWebPrices = MeltaToWebPrices or {}
