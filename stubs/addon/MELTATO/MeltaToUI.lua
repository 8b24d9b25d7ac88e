-- Stand-in for the MELTATO procurement and execution window: the /meltato command.
local _, G = ...
SLASH_MELTATO1 = "/meltato"
SlashCmdList.MELTATO = function(text)
  local plan = G.ParsePlan(text)
  print(plan and "MELTATO: plan loaded" or "MELTATO " .. G.VERSION)
end
