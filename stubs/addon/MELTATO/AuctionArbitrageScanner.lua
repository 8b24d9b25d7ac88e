-- Stand-in for the MELTATO auction scanner: /aas saves one scan in the format the synchronizer reads.
local _, G = ...
local VERSION = "1.3.0"
SLASH_AAS1 = "/aas"
SlashCmdList.AAS = function()
  AuctionArbitrageDB = AuctionArbitrageDB or {}
  AuctionArbitrageDB.scans = AuctionArbitrageDB.scans or {}
  local rows = {}
  for i = 1, GetNumAuctionItems("list") do
    local _, _, count, _, _, _, _, bid, _, buyout, _, _, _, _, _, _, id = GetAuctionItemInfo("list", i)
    if id and count and count > 0 then rows[#rows + 1] = id .. ":" .. count .. ":" .. (bid or 0) .. ":" .. (buyout or 0) .. ":" .. GetAuctionItemTimeLeft("list", i) end
  end
  local realm, faction = GetRealmName(), UnitFactionGroup("player")
  table.insert(AuctionArbitrageDB.scans, { market = realm .. "|" .. faction .. "|" .. GetCurrentRegionName():lower(), realm = realm,
    faction = faction, region = GetCurrentRegionName():lower(), timestamp = time(), listingCount = #rows, addonVersion = VERSION,
    full = true, skipped = 0, data = table.concat(rows, ";") })
end
