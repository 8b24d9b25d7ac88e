-- Stand-in for the MELTATO local search module: looks up downloaded reference prices.
local _, G = ...
function G.ReferencePrice(market, itemID)
  local m = MeltaToWebPrices and MeltaToWebPrices.markets and MeltaToWebPrices.markets[market]
  return m and m.items[itemID] and m.items[itemID][1]
end
