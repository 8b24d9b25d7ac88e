/*
 * Parses and merges Lua-style history table text. Merge removes comments and whitespace, parses
 * each section of the stored and the incoming text with Read, and lays incoming item rows over the
 * stored ones through Combine. Combine dedupes rows by their leading timestamp and trims them to
 * the section's window. The output is rebuilt in a layout that Read parses again, so a merged
 * result can serve as the next stored text.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GarsaNia;

// MeltaToDeskHistory.lua keeps the latest downloaded window per market: two days of hourly intraday rows,
// thirty days of daily rows and daily trend averages, and three days of trend samples. Every response
// is merged without holes, within a 96 MiB budget.
internal static class HistoryRetention {
    /// <summary>
    /// This is 96 × 1,048,576 bytes, compared with the UTF-8 byte counts of both inputs and of the
    /// result.
    /// </summary>
    internal const int Budget = 100663296;
    /// <summary>
    /// The order fixes the output layout, and sections not listed here are dropped from the merged
    /// text.
    /// </summary>
    internal static readonly string[] Sections = ["markets", "intraday", "daily", "trend_samples", "trend_daily"];

    /// <summary>
    /// Returns the index of the brace that closes the one at start, counting depth over raw
    /// characters with no notion of quoted strings. Example: in "a={{1},{2}}" with start 2, the
    /// depth runs 1,2,1,2,1,0 and 10 is returned.
    /// </summary>
    internal static int Close(string text, int start) {
        var depth = 0;
        for (var i = start; i < text.Length; i++) {
            if (text[i] == '{') depth++;
            else if (text[i] == '}' && --depth == 0) return i;
        }
        throw new InvalidDataException("历史缓存结构无效");
    }

    /// <summary>
    /// Maps each market key to its item ids and their raw rows text. The anchored patterns reject
    /// whitespace, so compacted text is needed. A missing section yields an empty result, and a
    /// duplicate key makes Add throw.
    /// </summary>
    internal static Dictionary<string, Dictionary<string, string>> Read(string text, string section) {
        var result = new Dictionary<string, Dictionary<string, string>>();
        // The lookbehind rejects a letter or underscore before the name, so "daily" does not match
        // inside "trend_daily".
        var match = Regex.Match(text, @"(?<![A-Za-z_])" + section + @"=\{");
        if (!match.Success) return result;
        var open = match.Index + match.Length - 1;
        var close = Close(text, open);
        var body = text[(open + 1)..close]; var marketPosition = 0;
        while (marketPosition < body.Length) {
            if (body[marketPosition] == ',') { marketPosition++; continue; }
            // \G pins the match to marketPosition, so unexpected text between entries throws
            // instead of being skipped.
            var market = new Regex(@"\G\[""(forever\.(?:normal|pvp|rp|rppvp)\.(?:horde|alliance|neutral)\.(?:cn|us|eu|kr|tw))""\]=\{").Match(body, marketPosition);
            if (!market.Success) throw new InvalidDataException("历史市场格式无效");
            var itemOpen = marketPosition + market.Length - 1; var itemClose = Close(body, itemOpen);
            var items = body[(itemOpen + 1)..itemClose]; var values = new Dictionary<string, string>(); var itemPosition = 0;
            while (itemPosition < items.Length) {
                if (items[itemPosition] == ',') { itemPosition++; continue; }
                var item = new Regex(@"\G\[([1-9][0-9]*)\]=\{").Match(items, itemPosition);
                if (!item.Success) throw new InvalidDataException("历史物品格式无效");
                var valueOpen = itemPosition + item.Length - 1; var valueClose = Close(items, valueOpen);
                var rows = items[(valueOpen + 1)..valueClose];
                // Rows must be flat tables of numbers or false. An empty rows string also passes.
                if (!Regex.IsMatch(rows, @"\A(?:\{(?:false|[0-9]+(?:\.[0-9]+)?)(?:,(?:false|[0-9]+(?:\.[0-9]+)?))*\},?)*\z")) throw new InvalidDataException("历史数值无效");
                values.Add(item.Groups[1].Value, rows); itemPosition = valueClose + 1;
            }
            result.Add(market.Groups[1].Value, values); marketPosition = itemClose + 1;
        }
        return result;
    }

    /// <summary>
    /// Rows are keyed by their first number, so a later row with the same timestamp replaces an
    /// earlier one. A newer response wins ties; an older one only adds missing timestamps. The
    /// window is measured from the newest row of either text.
    /// </summary>
    private static string Combine(string previous, string incoming, string section, bool newer) {
        var samples = new SortedDictionary<long, string>();
        foreach (var text in new[] { previous, incoming })
            foreach (Match row in Regex.Matches(text, @"\{([0-9]+),[^{}]+\}"))
            {
                var timestamp = long.Parse(row.Groups[1].Value);
                if (newer || !samples.ContainsKey(timestamp) || text == previous) samples[timestamp] = row.Value;
            }
        if (samples.Count == 0) return previous;
        var newest = samples.Keys.Last();
        var resolution = section == "intraday" ? 3600 : 86400;
        // For intraday with newest 1,000,000: 1,000,000 / 3600 = 277, and (277 − 47) × 3600 gives
        // 828,000, which keeps 48 hourly buckets. trend_samples keeps three calendar days. Every
        // other section, markets included, keeps 30 days.
        var cutoff = section == "trend_samples" ? (newest / 86400 - 2) * 86400 :
            (newest / resolution - (section == "intraday" ? 47 : 29)) * resolution;
        return string.Concat(samples.Where(p => p.Key >= cutoff).Select(p => p.Value + ","));
    }

    /// <summary>
    /// Any size or parse failure throws InvalidDataException. Incoming text must carry
    /// generated_at. Stored text may lack it, and then incoming counts as newer, as it also does on
    /// equal timestamps.
    /// </summary>
    internal static string Merge(string previous, string incoming)
    {
        // Removes whole "--" lines and all whitespace, so Read's anchored patterns see one
        // unbroken token stream.
        static string Compact(string value) => Regex.Replace(Regex.Replace(value, @"(?m)^--[^\r\n]*", ""), @"\s+", "");
        if (Encoding.UTF8.GetByteCount(previous) > Budget || Encoding.UTF8.GetByteCount(incoming) > Budget)
            throw new InvalidDataException("历史缓存达到保护容量，保留上次数据");
        var old = Compact(previous); var incomingCompact = Compact(incoming);
        var incomingTimestamp = Regex.Match(incomingCompact, @"generated_at=(\d+)");
        var syncId = Regex.Match(incomingCompact, @"sync_id=""([a-f0-9]{64})""");
        if (!incomingTimestamp.Success) throw new InvalidDataException("历史版本无效");
        var oldTimestamp = Regex.Match(old, @"generated_at=(\d+)");
        var incomingNewer = !oldTimestamp.Success || long.Parse(incomingTimestamp.Groups[1].Value) >= long.Parse(oldTimestamp.Groups[1].Value);
        var generatedAt = incomingNewer ? incomingTimestamp.Groups[1].Value : oldTimestamp.Groups[1].Value;
        var output = new StringBuilder("-- Public daily quotes. No private inventory.\nMeltaToDeskHistory={version=1,generated_at=")
            .Append(generatedAt).Append(",intraday_period=3600");
        // sync_id comes only from incoming, whatever its age.
        if (syncId.Success) output.Append(",sync_id=\"").Append(syncId.Groups[1].Value).Append('"');
        foreach (var section in Sections)
        {
            var merged = Read(old, section);
            foreach (var incomingMarket in Read(incomingCompact, section))
            {
                if (!merged.TryGetValue(incomingMarket.Key, out var items)) merged[incomingMarket.Key] = items = [];
                // Items without rows are skipped, so an empty response cannot erase stored rows.
                // Entries that appear only in the stored text pass through without trimming.
                foreach (var item in incomingMarket.Value) if (item.Value.Length != 0)
                        items[item.Key] = Combine(items.GetValueOrDefault(item.Key, ""), item.Value, section, incomingNewer);
            }
            output.Append(',').Append(section).Append("={");
            foreach (var market in merged) { output.Append("[\"").Append(market.Key).Append("\"]={"); foreach (var item in market.Value) output.Append('[').Append(item.Key).Append("]={").Append(item.Value).Append("},"); output.Append("},"); }
            output.Append('}');
        }
        output.Append("}\n");
        // The raw incoming text is searched here, because Compact has already removed comment
        // lines.
        var pending = Regex.Match(incoming, @"(?m)^-- Pending history: [^\r\n]+$"); if (pending.Success) output.Append(pending.Value).Append('\n');
        var result = output.ToString();
        if (Encoding.UTF8.GetByteCount(result) > Budget) throw new InvalidDataException("历史缓存达到保护容量，保留上次数据");
        return result;
    }
}
