/*
 * Turns the one scan in a saved scan text into a price summary for each item, and writes that
 * summary in a compact form. Build checks the scan header and splits the data field into listings.
 * It sums the listings per item, and within each item per (unit price, time left) level. Then it
 * sorts items and levels and takes the minimum, 25th percentile and median from the sorted levels.
 * BuildLatest picks the newest scan and passes its content to Build, and SerializeCompact flattens
 * the result into short keys and positional arrays.
 */
namespace GarsaNia;
using System.Globalization;
using System.Text;
using System.Text.Json;

/// <summary>Builds a bounded order-book aggregate.</summary>
static class ScanSummary {
    /// <summary>
    /// Cap on non-empty listing records in one scan. It is checked right after splitting and before
    /// any record is parsed.
    /// </summary>
    internal const int MaxListings = 500_000;
    internal static ScanSummaryDocument Build(string scanContent) {
        (Transfer transfer, string content)[] scans = ScanReader.Parse(scanContent).Take(2).ToArray();
        if (scans.Length != 1) throw new InvalidDataException("未找到唯一的扫描记录");
        string scan = scans[0].content;
        string market = ScanReader.Field(scan, "market");
        long timestamp = ScanReader.Number(scan, "timestamp");
        if (market.Length == 0 || timestamp == 0) throw new InvalidDataException("扫描缺少市场或时间");
        string source = ScanReader.Field(scan, "data");
        if (source.Length == 0) throw new InvalidDataException("扫描订单簿为空");
        // Doubled or trailing ';' separators make empty entries, which are dropped, so they
        // neither fail parsing nor count toward ListingCount.
        string[] records = source.Split(';', StringSplitOptions.RemoveEmptyEntries);
        if (records.Length > MaxListings) throw new InvalidDataException("扫描挂单超过50万条");
        Dictionary<long, ItemState> states = [];
        foreach (string record in records) {
            string[] part = record.Split(':');
            // A record needs exactly five ':' fields. Fields 0, 1, 2 and 4 are parsed with
            // NumberStyles.None, which accepts plain digits only, so signs, spaces and decimal
            // points fail. One bad record, or a zero item id or quantity, rejects the whole scan.
            if (part.Length != 5 || !long.TryParse(part[0], NumberStyles.None, CultureInfo.InvariantCulture, out long itemId) ||
                !long.TryParse(part[1], NumberStyles.None, CultureInfo.InvariantCulture, out long quantity) ||
                !long.TryParse(part[2], NumberStyles.None, CultureInfo.InvariantCulture, out long buyout) ||
                !long.TryParse(part[4], NumberStyles.None, CultureInfo.InvariantCulture, out long timeLeft) ||
                itemId <= 0 || quantity <= 0 || buyout < 0)
                throw new InvalidDataException("扫描包含无效挂单");
            if (!states.TryGetValue(itemId, out ItemState? state)) states[itemId] = state = new(itemId);
            // Quantity is at least 1 here, so this never divides by zero; for example 220 / 2
            // gives a unit price of 110.
            decimal unit = (decimal)buyout / quantity;
            state.Quantity = checked(state.Quantity + quantity);
            state.Auctions++;
            state.BuyoutTotal += buyout;
            // Listings with the same unit price but a different time left stay in separate levels.
            // In the test data, item 100 gets levels at 100, 110 and 125 with quantities 1, 2 and
            // 4.
            var key = (unit, timeLeft);
            if (!state.Levels.TryGetValue(key, out LevelState? level)) state.Levels[key] = level = new();
            level.Quantity = checked(level.Quantity + quantity);
            level.Auctions++;
            level.BuyoutTotal += buyout;
        }
        var items = new List<ScanSummaryItem>(states.Count);
        // Sorting items by id, and levels by price then time left, makes the output the same
        // whatever the record order. Each state was created by a listing, so levels is non-empty
        // and levels[0] holds the lowest unit price.
        foreach (ItemState state in states.Values.OrderBy(v => v.Id)) {
            ScanSummaryLevel[] levels = state.Levels
                .OrderBy(v => v.Key.UnitBuyout).ThenBy(v => v.Key.TimeLeft)
                .Select(v => new ScanSummaryLevel {
                    UnitBuyout = v.Key.UnitBuyout,
                    Quantity = v.Value.Quantity,
                    Auctions = v.Value.Auctions,
                    BuyoutTotal = v.Value.BuyoutTotal,
                    TimeLeft = v.Key.TimeLeft,
                })
                .ToArray();
            decimal p25 = Quantile(levels, 0.25m), median = Median(levels);
            items.Add(new() {
                ItemId = state.Id,
                Quantity = state.Quantity,
                Auctions = state.Auctions,
                MinUnitBuyout = levels[0].UnitBuyout,
                P25 = p25,
                Median = median,
                BuyoutTotal = state.BuyoutTotal,
                Levels = levels,
            });
        }
        return new() {
            Market = market,
            Realm = ScanReader.Field(scan, "realm"),
            Faction = ScanReader.Field(scan, "faction"),
            Region = ScanReader.Field(scan, "region"),
            Timestamp = timestamp,
            Build = ScanReader.Number(scan, "build"),
            AddonVersion = ScanReader.Field(scan, "addonVersion"),
            ListingCount = records.Length,
            ItemCount = items.Count,
            DataSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant(),
            Items = items,
        };
    }
    /// <summary>
    /// OrderByDescending is a stable sort, so among scans with equal timestamps the one parsed
    /// first wins. Build then parses that content again and throws unless it holds exactly one
    /// scan.
    /// </summary>
    internal static ScanSummaryDocument BuildLatest(string savedVariables) {
        (Transfer transfer, string content) scan = ScanReader.Parse(savedVariables)
            .OrderByDescending(v => v.Transfer.Timestamp).FirstOrDefault();
        // When there are no scans, FirstOrDefault returns the default tuple, whose transfer is
        // null.
        if (scan.transfer is null) throw new InvalidDataException("本地文件中没有扫描记录");
        return Build(scan.content);
    }
    /// <summary>
    /// Items and levels are written as positional arrays, so element order is the format. An item
    /// is [id, quantity, auctions, min, p25, median, buyout total, levels], and a level is [unit,
    /// quantity, auctions, buyout total, time left].
    /// </summary>
    internal static string SerializeCompact(ScanSummaryDocument summary) =>
        JsonSerializer.Serialize(new { f = "ss1", m = summary.Market, rl = summary.Realm, fa = summary.Faction, rg = summary.Region,
            ts = summary.Timestamp, b = summary.Build, v = summary.AddonVersion, lc = summary.ListingCount, n = summary.ItemCount,
            sha = summary.DataSha256,
            i = summary.Items.Select(item => new object[] { item.ItemId, item.Quantity, item.Auctions, item.MinUnitBuyout,
                item.P25, item.Median, item.BuyoutTotal,
                item.Levels.Select(level => new object[] { level.UnitBuyout, level.Quantity, level.Auctions, level.BuyoutTotal, level.TimeLeft }).ToArray() }).ToArray(),
        });
    /// <summary>
    /// Returns the unit price of the first level at which the running quantity reaches ceil(total ×
    /// fraction), or 1 if that is larger. For item 100 (quantities 1, 2, 4, total 7) the target is
    /// ceil(1.75) = 2; the running sums are 1 and then 3, so the result is 110.
    /// </summary>
    private static decimal Quantile(IReadOnlyList<ScanSummaryLevel> levels, decimal fraction) {
        long total = levels.Sum(v => v.Quantity);
        long target = Math.Max(1, (long)decimal.Ceiling(total * fraction));
        long seen = 0;
        foreach (ScanSummaryLevel level in levels) {
            seen = checked(seen + level.Quantity);
            if (seen >= target) return level.UnitBuyout;
        }
        return levels[^1].UnitBuyout;
    }
    /// <summary>
    /// This is a median over units, not over levels. lower and upper are the 1-based positions of
    /// the middle unit or units. Item 200 has one unit at 900 and one at 920, giving lower 1 and
    /// upper 2, so the result is 910. Item 100 (total 7) has both positions at 4, which fall in the
    /// 125 level.
    /// </summary>
    private static decimal Median(IReadOnlyList<ScanSummaryLevel> levels) {
        long total = levels.Sum(v => v.Quantity);
        long lower = Math.Max(1, (total - 1) / 2 + 1);
        long upper = Math.Max(1, total / 2 + 1);
        decimal? lowerValue = null, upperValue = null;
        long seen = 0;
        foreach (ScanSummaryLevel level in levels) {
            long next = checked(seen + level.Quantity);
            if (lowerValue is null && lower <= next) lowerValue = level.UnitBuyout;
            if (upperValue is null && upper <= next) upperValue = level.UnitBuyout;
            if (lowerValue is not null && upperValue is not null) break;
            seen = next;
        }
        return (lowerValue!.Value + upperValue!.Value) / 2;
    }
    /// <summary>
    /// Holds an item's running totals while listings are folded in. Levels is keyed by (unit price,
    /// time left) and is sorted only when the output is built.
    /// </summary>
    sealed class ItemState(long id) {
        internal long Id { get; } = id;
        internal long Quantity;
        internal int Auctions;
        internal decimal BuyoutTotal;
        internal readonly Dictionary<(decimal UnitBuyout, long TimeLeft), LevelState> Levels = [];
    }
    sealed class LevelState {
        internal long Quantity;
        internal int Auctions;
        internal decimal BuyoutTotal;
    }
}
