/*
 * Turns a server JSON history response into one Lua table assignment across three resolution
 * tiers. Before anything is written it checks the market, the timestamps, the item set and every
 * number. Retain merges a new table with a previous one, drops expired rows and keeps at most four
 * markets. It works on the Lua text itself, compacted by removing comment lines and whitespace,
 * and uses HistoryRetention.Read to split that text by tier and market. Any violation throws
 * InvalidDataException, so callers get a complete table or none.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarsaNia;

internal static class TieredDeskHistory {
    /// <summary>
    /// Each entry gives the Lua key, the bucket period and the maximum age, all in seconds. five
    /// uses 300 s buckets for 24 h, hourly 3600 s for 7 days, and daily_v2 86400 s for 30 days. In
    /// version 2 the row cap is age/period+1, e.g. 86400/300+1 = 289 rows for five.
    /// </summary>
    internal static readonly (string Key, int Period, int Age)[] Policy = [
        ("five", 300, 24 * 60 * 60),
        ("hourly", 60 * 60, 7 * 24 * 60 * 60),
        ("daily_v2", 24 * 60 * 60, 30 * 24 * 60 * 60)];

    internal static string ToLua(JsonElement root, DeskHistory.Request request, string json) {
        // Version 3 widens rows to 9 columns and lets the five-minute tier use irregular
        // timestamps. Any version other than 3 is written out as 2.
        var v3 = root.GetProperty("version").GetInt32() == 3;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var generated = root.GetProperty("generated_at").GetInt64();
        // generated_at may be at most 300 s ahead of now and at most one day old.
        if (root.GetProperty("market").GetString() != request.Market ||
            generated > now + 300 || generated < now - 86400) throw new InvalidDataException("历史市场或时间无效");
        var ids = request.Items.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var sb = new StringBuilder("-- Public tiered quotes. No private inventory.\nMeltaToDeskHistory={version=")
            .Append(v3 ? 3 : 2).Append(",generated_at=").Append(generated).Append(",sync_id=\"").Append(DeskHistory.SyncId(json, request)).Append('"');
        foreach (var (key,period,age) in Policy) {
            sb.Append(',').Append(key).Append("={[\"").Append(request.Market).Append("\"]={");
            // Series are keyed by the period as text ("300", "3600", "86400"). GetProperty throws
            // KeyNotFoundException if a tier is absent.
            var series = root.GetProperty("series").GetProperty(period.ToString());
            var seen = new HashSet<string>();
            foreach (var item in series.EnumerateObject()) {
                // Each item must be requested, must appear only once, and must stay under the row
                // cap: 4096 for the v3 five-minute tier, age/period+1 otherwise.
                if (!ids.Contains(item.Name) || !seen.Add(item.Name) ||
                    item.Value.GetArrayLength() > (v3 && period == 300 ? 4096 : age / period + 1)) throw new InvalidDataException("历史物品范围无效");
                sb.Append('[').Append(item.Name).Append("]={");
                long last = 0;
                foreach (var row in item.Value.EnumerateArray()) {
                    if (row.GetArrayLength() != (v3 ? 9 : 7)) throw new InvalidDataException("历史格式无效");
                    var start = row[0].GetInt64(); var observed = row[1].GetInt64();
                    // Starts must strictly increase, and observed may not be after generated. In
                    // the v3 five tier a row must lie within the age and have observed equal to
                    // start. Otherwise start must be period-aligned, not before the bucket holding
                    // generated-age, and observed must fall in [start, start+period); e.g. period
                    // 3600 and start 7200 allow observed 7200 to 10799.
                    if (start <= last || observed > generated ||
                        (v3 && period == 300
                            ? start < generated - age || observed != start
                            : (start % period != 0 || start < (generated - age) / period * period ||
                               observed < start || observed >= start + period))) throw new InvalidDataException("历史时间顺序无效");
                    last = start;
                    sb.Append('{');
                    for (var i = 0; i < (v3 ? 9 : 7); i++) {
                        if (i > 0) sb.Append(',');
                        // Only columns 2 to 4 may be null, and they are written as Lua false.
                        if (i is >= 2 and <= 4 && row[i].ValueKind == JsonValueKind.Null) { sb.Append("false"); continue; }
                        var v = row[i].GetDecimal();
                        // Values must satisfy 0 ≤ v < 1e12, and columns 2 to 4 must be nonzero.
                        // Whole numbers are required in columns 5 and 6 for v2 and in columns 7
                        // and 8 for both versions. Column 7 must be at least 1 and column 8 at
                        // most 1.
                        if (v < 0 || v >= 1_000_000_000_000m ||
                            (i is >= 2 and <= 4 && v == 0) ||
                            ((!v3 && i >= 5 || i >= 7) &&
                             v != decimal.Truncate(v)) || (i == 7 && v < 1) || (i == 8 && v > 1)) throw new InvalidDataException("历史数值无效");
                        // InvariantCulture keeps '.' as the decimal separator the Lua text needs.
                        sb.Append(v.ToString(CultureInfo.InvariantCulture));
                    }
                    sb.Append("},");
                }
                sb.Append("},");
            }
            // Every requested id must appear in each tier; a missing one fails here.
            if (!seen.SetEquals(ids)) throw new InvalidDataException("历史物品响应不完整");
            sb.Append("}}");
        }
        return sb.Append("}\n").ToString();
    }

    /// <summary>
    /// clock lets tests fix the current time. The version and generated_at come from incoming, and
    /// the sync_id is copied only when present.
    /// </summary>
    internal static string Retain(string previous, string incoming, long? clock = null) {
        var now = clock ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var previousLua = Compact(previous); var incomingLua = Compact(incoming);
        var version = incomingLua.Contains("version=3") ? "version=3" : "version=2";
        var generated = Regex.Match(incomingLua, "generated_at=(\\d+)");
        var syncId = Regex.Match(incomingLua, "sync_id=\"([a-f0-9]{64})\"");
        if (!generated.Success) throw new InvalidDataException("历史时间无效");
        var sb = new StringBuilder("-- Public tiered quotes. No private inventory.\nMeltaToDeskHistory={version=")
            .Append(version == "version=3" ? 3 : 2).Append(",generated_at=").Append(generated.Groups[1].Value);
        if (syncId.Success) sb.Append(",sync_id=\"").Append(syncId.Groups[1].Value).Append('"');
        // Markets present in the incoming five tier count as active.
        var active = HistoryRetention.Read(incomingLua, "five").Keys.ToHashSet();
        var recency = new Dictionary<string, long>();
        // Recency per market is the largest row start across every tier of both the previous and
        // the incoming text.
        foreach (var (key,_,_) in Policy) foreach (var source in new[] { previousLua, incomingLua })
            foreach (var market in HistoryRetention.Read(source, key))
                foreach (var item in market.Value)
                    foreach (Match match in Regex.Matches(item.Value, @"\{([0-9]+),"))
                        recency[market.Key] = Math.Max(recency.GetValueOrDefault(market.Key), long.Parse(match.Groups[1].Value));
        // Active markets rank first, then the rest by latest row start, and the top four survive.
        // For example, one active market plus five older ones keeps the active one and the three
        // most recent.
        var retained = recency.Keys.Union(active).OrderByDescending(k => active.Contains(k)).ThenByDescending(k => recency.GetValueOrDefault(k)).Take(4).ToHashSet();
        foreach (var (key,period,age) in Policy) {
            // Previous rows are merged only when they carry the same version marker, so v2 rows
            // never mix into a v3 table.
            var markets = previousLua.Contains(version) ? HistoryRetention.Read(previousLua, key) : [];
            // An incoming market replaces the previous entry as a whole, so items no longer sent
            // disappear.
            foreach (var market in HistoryRetention.Read(incomingLua, key)) markets[market.Key] = market.Value;
            sb.Append(',').Append(key).Append("={");
            foreach (var market in markets) if (retained.Contains(market.Key)) {
                var rows = new StringBuilder(); foreach (var item in market.Value) {
                    // Rows are kept from the cutoff on: now-age for the v3 five tier, otherwise
                    // rounded down to the period. For hourly with now = 1,000,000 the cutoff is
                    // 395,200/3600*3600 = 392,400.
                    var kept = Regex.Matches(item.Value, @"\{([0-9]+),[^{}]+\}").Cast<Match>()
                        .Where(match => long.Parse(match.Groups[1].Value) >= (version == "version=3" && period == 300 ? now - age : (now - age) / period * period)).Select(match =>
                        match.Value + ",").ToArray();
                    // Items left with no rows are dropped, and markets with no items are skipped
                    // below.
                    if (kept.Length > 0) rows.Append('[').Append(item.Key).Append("]={").Append(string.Concat(kept)).Append("},");
                }
                if (rows.Length > 0) sb.Append("[\"").Append(market.Key).Append("\"]={").Append(rows).Append("},");
            }
            sb.Append('}');
        }
        var text = sb.Append("}\n").ToString();
        // The whole result must fit HistoryRetention.Budget in UTF-8 bytes or nothing is returned.
        if (Encoding.UTF8.GetByteCount(text) > HistoryRetention.Budget) throw new InvalidDataException("历史缓存达到容量限制");
        return text;
    }

    /// <summary>
    /// Strips lines beginning with "--" and then all whitespace, so the regexes above see one
    /// continuous string.
    /// </summary>
    internal static string Compact(string value) => Regex.Replace(Regex.Replace(value, "(?m)^--[^\\r\\n]*", ""), @"\s+", "");
}
