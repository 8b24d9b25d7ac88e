-- Stand-in for the MELTATO private ledger: records stay in the MeltaToLedgerDB saved variable, never in uploads.
local _, G = ...
MeltaToLedgerDB = MeltaToLedgerDB or { characters = {} }
function G.Record(kind, total) table.insert(MeltaToLedgerDB.characters, { kind = kind, total = total }) end
