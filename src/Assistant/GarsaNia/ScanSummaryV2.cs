/*
 * Turns one full auction scan into a compact ss2 JSON summary that keeps every listing exactly,
 * collapsing identical listings into counted lot groups instead of computing statistics. Build
 * validates the scan header and parses each colon-separated row. When evidenceVersion is 1 it
 * pairs each row with a per-row extras entry and a hex-encoded link dictionary. It then groups
 * rows per item by their full tuple, gathers optional identity and capture fields, and writes one
 * object ordered by item id and, within an item, by every tuple field, so equal input yields
 * identical output.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Globalization;
using System.Text.RegularExpressions;
using Lot = (long Bid, long Buyout, long Quantity, long TimeLeft, int LinkIndex, int Complete);
namespace GarsaNia;

internal static class ScanSummaryV2
{
    internal const string Format = "ss2";
    /// <summary>
    /// Upper bound on non-empty rows; a larger scan is rejected before any row is parsed.
    /// </summary>
    internal const int MaxListings = 500000;

    internal static string Build(string scanContent)
    {
        // Taking two records is enough to tell zero, one or several apart without reading the
        // rest; only exactly one is accepted.
        var records = ScanReader.Parse(scanContent).Take(2).ToArray();
        if (records.Length != 1) throw new InvalidDataException("未找到唯一的扫描记录");
        string body = records[0].Scan;
        string market = ScanReader.Field(body, "market"), realm = ScanReader.Field(body, "realm");
        string faction = ScanReader.Field(body, "faction"), region = ScanReader.Field(body, "region");
        long timestamp = ScanReader.Number(body, "timestamp"), build = ScanReader.Number(body, "build");
        long skipped = ScanReader.Number(body, "skipped"); string raw = ScanReader.Field(body, "data");
        if (market.Length == 0 || timestamp == 0)
            throw new InvalidDataException("扫描缺少市场或时间");
        // The full flag must literally read true; matching that runs longer than two seconds
        // throws RegexMatchTimeoutException instead of the InvalidDataException used by the other
        // checks.
        if (!Regex.IsMatch(body, @"\[""full""\]\s*=\s*true\b", RegexOptions.None, TimeSpan.FromSeconds(2)))
            throw new InvalidDataException("扫描不是完整订单簿");
        if (skipped != 0) throw new InvalidDataException("扫描包含跳过记录");
        if (raw.Length == 0) throw new InvalidDataException("扫描订单簿为空");
        string[] rows = raw.Split(';', StringSplitOptions.RemoveEmptyEntries);
        if (rows.Length > MaxListings) throw new InvalidDataException("扫描挂单超过50万条");
        long evidenceVersion = ScanReader.Number(body, "evidenceVersion");
        string rawExtras = evidenceVersion == 1 ? ScanReader.Field(body, "listingExtras") : "";
        string[] listingExtras = rawExtras.Length == 0 ? Array.Empty<string>() : rawExtras.Split(';');
        if (evidenceVersion == 1 && listingExtras.Length != rows.Length)
            throw new InvalidDataException("扫描附加资料条数不匹配");
        string[] links = evidenceVersion == 1 ? DecodeLinks(ScanReader.Field(body, "linkDictionary")) : Array.Empty<string>();
        var groups = new SortedDictionary<long, Dictionary<Lot, LotGroup>>();
        for (int index = 0; index < rows.Length; index++)
        {
            var f = rows[index].Split(':');
            // Each row is itemId:quantity:bid:buyout:timeLeft; NumberStyles.None admits only plain
            // digits, so signs, spaces and decimals all fail parsing. Item id and quantity must be
            // positive, while timeLeft is not range-checked.
            if (f.Length != 5 || !long.TryParse(f[0], NumberStyles.None, CultureInfo.InvariantCulture, out var itemId) ||
                !long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out var qty) ||
                !long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out var bid) ||
                !long.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out var buyout) ||
                !long.TryParse(f[4], NumberStyles.None, CultureInfo.InvariantCulture, out var timeLeft) ||
                itemId <= 0 || qty <= 0 || bid < 0 || buyout < 0)
                throw new InvalidDataException("扫描包含无效挂单");
            int linkIndex = 0;
            int complete = -1;
            if (evidenceVersion == 1)
            {
                var extra = listingExtras[index].Split(',');
                // Each extras entry is a flag and a link index, such as u,0; the flag must be 0, 1
                // or u, and the index may run from 0 up to the number of decoded links inclusive.
                if (extra.Length != 2 || extra[0] is not ("0" or "1" or "u") ||
                    !int.TryParse(extra[1], NumberStyles.None, CultureInfo.InvariantCulture, out linkIndex) ||
                    linkIndex < 0 || linkIndex > links.Length)
                    throw new InvalidDataException("扫描附加字段格式无效");
                // Maps the flag to 1, 0 or -1 for u; rows scanned without extras keep link index 0
                // and flag -1.
                complete = extra[0] == "1" ? 1 : extra[0] == "0" ? 0 : -1;
            }
            if (!groups.TryGetValue(itemId, out var byItem)) groups[itemId] = byItem = new Dictionary<Lot, LotGroup>();
            // The whole tuple is the key, so two rows merge only if bid, buyout, quantity, time
            // left, link index and flag are all equal; Count then records how many such listings
            // there were.
            Lot lot = (bid, buyout, qty, timeLeft, linkIndex, complete);
            if (!byItem.TryGetValue(lot, out var group)) byItem[lot] = group = new LotGroup();
            group.Count++;
        }
        // Identity fields are added only when non-empty or non-zero, so an absent key and an empty
        // value produce the same output.
        var evidence = new Dictionary<string, object>();
        foreach (string key in new[] { "gameFlavor", "identitySource", "identityRegion", "rulePvP", "ruleRP",
                                       "ruleHardcore", "identitySide", "identityAuctionMethod",
                                       "identityPreset", "identityClientVersion" })
            AddString(evidence, key, ScanReader.Field(body, key));
        AddNumber(evidence, "identityVersion", ScanReader.Number(body, "identityVersion"));
        AddNumber(evidence, "regionID", ScanReader.Number(body, "regionID"));
        var capture = new Dictionary<string, object>();
        foreach (string key in new[] { "auctionHouse", "auctionDetection", "playerFaction", "auctionNPCName",
                                       "requestAt", "receivedAt", "parseStartedAt", "parseCompletedAt",
                                       "auctionMapID", "auctionNPCID" })
            AddNumberOrString(capture, key, ScanReader.Field(body, key), ScanReader.Number(body, key));
        // Here lc counts non-empty rows and ic counts distinct items, while sha is the lowercase
        // hex SHA-256 of the UTF-8 data string. Each lot is emitted as [bid, quantity, timeLeft,
        // count, linkIndex, flag, buyout], with buyout last even though it sorts second.
        return JsonSerializer.Serialize(new {
            f = Format, m = market, r = realm, fc = faction, rg = region, ts = timestamp,
            b = build, av = ScanReader.Field(body, "addonVersion"), ev = evidenceVersion,
            full = true, sk = skipped, lc = rows.Length, ic = groups.Count,
            sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant(),
            id = evidence.Count == 0 ? null : evidence, cap = capture.Count == 0 ? null : capture,
            bands = ScanReader.Field(body, "timeBands"), links,
            i = groups.Select(pair => new object[] { pair.Key, pair.Value.OrderBy(v => v.Key.Bid).ThenBy(v => v.Key.Buyout).ThenBy(v => v.Key.Quantity).ThenBy(v => v.Key.TimeLeft).ThenBy(v => v.Key.LinkIndex).ThenBy(v => v.Key.Complete).Select(v => (object[])[v.Key.Bid, v.Key.Quantity, v.Key.TimeLeft, v.Value.Count, v.Key.LinkIndex, v.Key.Complete, v.Key.Buyout]).ToArray() }).ToArray()
        });
    }

    /// <summary>
    /// Splits on semicolons, skips empty entries and decodes each entry from hex into UTF-8 text;
    /// entries must have even length and at most 16384 hex characters. A bad hex digit surfaces as
    /// InvalidDataException, like the other checks.
    /// </summary>
    private static string[] DecodeLinks(string raw)
    {
        if (raw.Length == 0) return Array.Empty<string>();
        var links = new List<string>();
        foreach (string value in raw.Split(';'))
        {
            if (value.Length == 0) continue;
            if (value.Length % 2 != 0 || value.Length > 16 * 1024) throw new InvalidDataException("物品链接编码无效");
            try { links.Add(Encoding.UTF8.GetString(Convert.FromHexString(value))); }
            catch (FormatException) { throw new InvalidDataException("物品链接编码无效"); }
        }
        return links.ToArray();
    }
    private static void AddString(Dictionary<string, object> target, string key, string value)
    { if (value.Length > 0) target[key] = value; }
    private static void AddNumber(Dictionary<string, object> target, string key, long value)
    { if (value != 0) target[key] = value; }
    /// <summary>
    /// Text wins over number: a key with both non-empty text and a non-zero number stores only the
    /// text.
    /// </summary>
    private static void AddNumberOrString(Dictionary<string, object> target, string key, string text, long number)
    { if (text.Length > 0) target[key] = text; else if (number != 0) target[key] = number; }
    /// <summary>
    /// A mutable class, so the counter stored in the dictionary can be incremented in place without
    /// reassigning the entry.
    /// </summary>
    private sealed class LotGroup { internal int Count; }
}
