#!/bin/sh
# Stand-in for the World of Warcraft client: makes DIR/_forever_ with an empty Interface/AddOns folder and
# WTF/Account/ACCOUNT/SavedVariables/MELTATO.lua holding freshly timed MELTATO scans (Horde and Alliance of one realm),
# as the addon saves them. --history adds the addon's MeltaToDeskRequest for the Horde market's items.
# Usage: make-game.sh DIR [--history]
set -e
[ -n "$1" ] || { echo "usage: $0 DIR [--history]" >&2; exit 2; }
game=$1/_forever_; saved=$game/WTF/Account/ACCOUNT/SavedVariables; now=$(date +%s)
mkdir -p "$game/Interface/AddOns" "$saved"
scan() { # SIDE TIME DATA
  printf '\t\t{\n\t\t\t["market"] = "CAMWOW CN1 Realm 1 PvE|%s|cn",\n\t\t\t["realm"] = "CAMWOW CN1 Realm 1 PvE",\n\t\t\t["faction"] = "%s",\n\t\t\t["region"] = "cn",\n' "$1" "$1"
  printf '\t\t\t["timestamp"] = %s,\n\t\t\t["listingCount"] = %s,\n\t\t\t["build"] = 70959,\n\t\t\t["addonVersion"] = "1.3.0",\n\t\t\t["full"] = true,\n\t\t\t["skipped"] = 0,\n' "$2" "$(echo "$3" | tr ';' '\n' | wc -l)"
  printf '\t\t\t["identityVersion"] = 1,\n\t\t\t["gameFlavor"] = "forever",\n\t\t\t["identitySource"] = "forever-preset-api",\n\t\t\t["identityRegion"] = "cn",\n'
  printf '\t\t\t["rulePvP"] = "false",\n\t\t\t["ruleRP"] = "false",\n\t\t\t["ruleHardcore"] = "false",\n\t\t\t["identitySide"] = "%s",\n\t\t\t["identityAuctionMethod"] = "npc-faction",\n' "$1"
  printf '\t\t\t["data"] = "%s",\n\t\t},\n' "$3"
}
{
  printf 'AuctionArbitrageDB = {\n\t["scans"] = {\n'
  scan Horde $((now - 60)) "2589:20:80:100:3;2589:5:20:30:2;2592:10:150:200:3;2318:1:40:45:1;2318:4:150:0:2"
  scan Alliance "$now" "2589:20:90:110:3;2592:20:280:300:3;4306:10:900:1000:4"
  printf '\t},\n}\nMeltaToTradeDB = {\n\t["privateSetting"] = true,\n}\n'
  if [ "$2" = --history ]; then printf 'MeltaToDeskRequest = "%s|forever.normal.horde.cn|2589,2592,2318"\n' "$now"; fi
} >"$saved/MELTATO.lua"
echo "$game"
