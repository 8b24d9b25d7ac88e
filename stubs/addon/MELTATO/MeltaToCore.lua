-- Stand-in for the MELTATO addon core: its version and the MELTATO1: plan parser the synchronizer looks for.
local _, G = ...
G.VERSION = "1.3.0"
-- A plan string is "MELTATO1:" followed by itemID=count pairs separated by commas.
function G.ParsePlan(text)
  local body = type(text) == "string" and text:match("^MELTATO1:(.*)$")
  if not body then return nil end
  local plan = {}
  for id, count in body:gmatch("(%d+)=(%d+)") do plan[tonumber(id)] = tonumber(count) end
  return plan
end
