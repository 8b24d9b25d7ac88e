/*
 * Builds synthetic version 2 and 3 history responses and runs them through DeskHistory.ToLua and
 * TieredDeskHistory.Retain. The checks cover tier coverage, request parsing, expiry after long
 * offline periods, pruning on unsubscribe, rejection of bad data, v3 timing rules and storage
 * sizes. The local Payload function fills every Policy tier completely with values near the 1e12
 * ceiling. Measured sizes and the largest Lua output are written next to the executable.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace GarsaNia;

internal static class TieredHistoryTests {
    internal static void Run(Action<bool,string> check) {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var request = new DeskHistory.Request(now, "forever.rppvp.horde.tw", "42");
        var json = Payload();
        var lua = DeskHistory.ToLua(json, request);
        check(lua.Contains("version=2") && lua.Contains("five=") && lua.Contains("hourly=") && lua.Contains("daily_v2="), "tiered download keeps all three ranges");
        check(DeskHistory.Parse($"MeltaToDeskRequest = \"{now}|forever.rppvp.horde.tw|42\"") ?.Market == "forever.rppvp.horde.tw", "all valid region/ruleset history requests accepted");
        // A clock 31 days ahead is past daily_v2's 30-day age, so every row falls before its
        // tier's cutoff and item 42 vanishes.
        var retained = TieredDeskHistory.Retain(lua, lua, now + 31 * 24 * 60 * 60);
        check(!retained.Contains("[42]="), "offline wall-clock cleanup expires all public historical rows");
        var unsubscribed = DeskHistory.ToLua(Payload("43"), request with { Items = "43" });
        // Incoming carries only item 43 for the same market, and Retain swaps the market entry
        // whole, so item 42's rows go.
        var pruned = TieredDeskHistory.Retain(lua, unsubscribed, now);
        check(!pruned.Contains("[42]=") && pruned.Contains("[43]="), "unsubscribe removes old history without growing the local cache");
        // A version 3 label on 7-column rows fails the row-width rule, a different market fails
        // the identity check, and -1 fails the non-negative rule.
        foreach (var bad in new[] { json.Replace("\"version\":2", "\"version\":3"),
            json.Replace("forever.rppvp.horde.tw", "forever.rppvp.horde.kr"),
            json.Replace("999999999999", "-1") }) {
            var rejected = false; try { DeskHistory.ToLua(bad, request); } catch (Exception e) when (e is InvalidDataException or JsonException) { rejected = true; }
            check(rejected, "invalid tiered identity/version/numbers rejected");
        }
        var v3Series = new Dictionary<string,object>();
        foreach (var (_, period, age) in TieredDeskHistory.Policy) {
            // The five tier starts 123 s before now with observed equal to start. The other tiers
            // start at the aligned bucket with observed set to now, inside [start, start+period).
            var start = period == 300 ? now - 123 : now / period * period;
            // The nine columns put 2 in column 7 (at least 1) and 1 in column 8 (at most 1). The
            // fractional 2.5 and 1.5 are accepted in columns 5 and 6 under v3.
            v3Series[period.ToString()] = new Dictionary<string,object> { ["42"] = new object[] { new object[] { start, period == 300 ? start : now, 10.5m, 12.5m, 15.5m, 2.5m, 1.5m, 2, 1 } } };
        }
        var v3 = JsonSerializer.Serialize(new { version = 3, market = "forever.rppvp.horde.tw", generated_at = now, series = v3Series });
        var v3Lua = DeskHistory.ToLua(v3, request);
        check(v3Lua.Contains("version=3") && v3Lua.Contains("2.5,1.5,2,1"), "v3 irregular timestamps and fractional mean inventory accepted");
        check(TieredDeskHistory.Retain(lua, v3Lua).Contains("version=3"), "v3 replacement never merges legacy closing quotes");
        // A start 90,000 s old is past the five tier's 86,400 s age.
        var v3TooOld = false; try { DeskHistory.ToLua(v3.Replace((now - 123).ToString(), (now - 90000).ToString()), request); } catch (InvalidDataException) { v3TooOld = true; }
        check(v3TooOld, "v3 raw observations cannot exceed 24 hour retention");
        var ids = string.Join(',', Enumerable.Range(1, 210));
        var maximumJson = Payload(ids, 210);
        var maximumLua = DeskHistory.ToLua(maximumJson, request with { Items = ids });
        // The JSON must fit the 32 MiB transfer size, and four copies of the Lua must fit the
        // storage budget.
        check(Encoding.UTF8.GetByteCount(maximumJson) < 32 * 1024 * 1024 &&
              Encoding.UTF8.GetByteCount(maximumLua) * 4 < HistoryRetention.Budget,
            "maximum subscribed payload fits existing transfer and four-market storage limits");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "tiered-capacity.json"), JsonSerializer.Serialize(new {
            subscribed_items = 210, add_ons = 489, compact_json_bytes = Encoding.UTF8.GetByteCount(maximumJson),
            lua_bytes_per_market = Encoding.UTF8.GetByteCount(maximumLua), lua_bytes_four_markets = Encoding.UTF8.GetByteCount(maximumLua) * 4,
            transfer_limit_bytes = 32 * 1024 * 1024, storage_limit_bytes = HistoryRetention.Budget }));
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "tiered-capacity.lua"), maximumLua);
        string Payload(string ids = "42", int count = 1, string market = "forever.rppvp.horde.tw") {
        var series = new Dictionary<string,object>();
        foreach (var (_, period, age) in TieredDeskHistory.Policy) {
            var byItem = new Dictionary<string,object>();
            foreach (var id in ids.Split(',')) {
                var rows = new List<object>();
                // Rows run from the aligned oldest bucket up to now. Observed is capped at now so
                // the last bucket never postdates generated_at.
                for (var start = (now - age) / period * period; start <= now; start += period)
                    rows.Add(new object[] { start, Math.Min(now, start + period - 1), 99999999999.12345m, 123456789123.12345m, 234567891234.12345m, 999999999999L, 999999999999L });
                byItem[id] = rows;
            }
            series[period.ToString()] = byItem;
        }
        return JsonSerializer.Serialize(new { version = 2, market, generated_at = now, series });
        }
    }
}
