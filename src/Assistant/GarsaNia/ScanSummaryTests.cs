/*
 * Runs the scan-summary regression checks against one fixed scan with two items and five listings,
 * and reports each outcome through the supplied check callback rather than throwing. It builds the
 * summary and inspects counts, price statistics and price levels. It then serialises the summary
 * in both the named-field JSON and the compact form, rebuilds it to confirm byte-identical output,
 * and feeds in a corrupted row to confirm rejection. The same callback is then handed to the
 * related suites in turn.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarsaNia;

internal static class ScanSummaryTests
{
    internal static void Run(Action<bool, string> check)
    {
        var s = ScanSummary.Build("AuctionArbitrageDB = { [\"scans\"] = { [\"market\"]=\"CAMWOW CN1 Realm 1 PvE|Horde|cn\",[\"realm\"]=\"CAMWOW CN1 Realm 1 PvE\",[\"faction\"]=\"Horde\",[\"region\"]=\"cn\",[\"timestamp\"]=1795340000,[\"listingCount\"]=5,[\"build\"]=70959,[\"addonVersion\"]=\"0.3.60\",[\"full\"]=true,[\"skipped\"]=0,[\"data\"]=\"100:1:100:0:1;100:2:220:0:1;100:4:500:0:2;200:1:900:0:1;200:1:920:0:1\"} } }");
        check(s.ListingCount == 5 && s.ItemCount == 2, "summary preserves listing and item counts");
        check(s.DataSha256.Length == 64, "summary carries a raw order-book hash");
        var first = s.Items.Single(v => v.ItemId == 100);
        // Item 100 has lots of quantity 1, 2 and 4 across three listings, so 7 units and 3
        // auctions; the expectations read the third field as the lot price, giving unit prices
        // 100, 110 and 125.
        check(first.Quantity == 7 && first.Auctions == 3 && first.MinUnitBuyout == 100, "summary preserves quantity, auctions and minimum");
        // Cumulative quantities at those prices are 1, 3 and 7, so the quarter point (1.75 units)
        // lands on 110 and the halfway point (3.5 units) lands on 125.
        check(first.P25 == 110 && first.Median == 125, "summary computes quantity-weighted P25 and median");
        check(first.BuyoutTotal == 820, "summary preserves exact total buyout");
        var levels = first.Levels.OrderBy(v => v.UnitBuyout).ThenBy(v => v.TimeLeft).ToArray();
        check(levels.Length == 3 && levels[0].Quantity == 1 && levels[1].Quantity == 2 && levels[2].Quantity == 4 && levels.Sum(v => v.BuyoutTotal) == 820, "summary preserves exact unit-price, time bands and buyout totals");
        var second = s.Items.Single(v => v.ItemId == 200);
        // Item 200 has two single-unit lots at 900 and 920, so the median is their mean, 910.
        check(second.Median == 910, "median averages the two middle unit prices exactly");
        string firstJson = JsonSerializer.Serialize(s);
        check(firstJson.Contains("\"format\":\"scan-summary-v1\"") && firstJson.Contains("\"data_sha256\""), "summary schema is explicit");
        using var compact = JsonDocument.Parse(ScanSummary.SerializeCompact(s));
        var compactRoot = compact.RootElement;
        check(compactRoot.GetProperty("f").GetString() == "ss1" && compactRoot.GetProperty("lc").GetInt32() == 5 && compactRoot.GetProperty("i").GetArrayLength() == 2 && compactRoot.GetProperty("i")[0][0].GetInt64() == 100 && compactRoot.GetProperty("i")[0][7][0].GetArrayLength() == 5, "compact wire format preserves schema and item identity");
        var secondSummary = ScanSummary.Build("AuctionArbitrageDB = { [\"scans\"] = { [\"market\"]=\"CAMWOW CN1 Realm 1 PvE|Horde|cn\",[\"realm\"]=\"CAMWOW CN1 Realm 1 PvE\",[\"faction\"]=\"Horde\",[\"region\"]=\"cn\",[\"timestamp\"]=1795340000,[\"listingCount\"]=5,[\"build\"]=70959,[\"addonVersion\"]=\"0.3.60\",[\"full\"]=true,[\"skipped\"]=0,[\"data\"]=\"100:1:100:0:1;100:2:220:0:1;100:4:500:0:2;200:1:900:0:1;200:1:920:0:1\"} } }");
        check(JsonSerializer.Serialize(secondSummary) == firstJson, "summary generation is deterministic");
        bool rejected = false;
        // Swapping one quantity for a non-number must make Build throw InvalidDataException; any
        // other exception type escapes the test rather than counting as a rejection.
        try { ScanSummary.Build("AuctionArbitrageDB = { [\"scans\"] = { [\"market\"]=\"CAMWOW CN1 Realm 1 PvE|Horde|cn\",[\"realm\"]=\"CAMWOW CN1 Realm 1 PvE\",[\"faction\"]=\"Horde\",[\"region\"]=\"cn\",[\"timestamp\"]=1795340000,[\"listingCount\"]=5,[\"build\"]=70959,[\"addonVersion\"]=\"0.3.60\",[\"full\"]=true,[\"skipped\"]=0,[\"data\"]=\"100:1:100:0:1;100:2:220:0:1;100:4:500:0:2;200:1:900:0:1;200:1:920:0:1\"} } }".Replace("100:4:500:0:2", "100:bad:500:0:2")); }
        catch (InvalidDataException) { rejected = true; }
        check(rejected, "malformed listings are rejected");
        ScanSummaryV2Tests.Run(check);
        ScanSummaryShadowTests.Run(check);
        ScanSummaryOnlyTests.Run(check);
        ClientUpdateRequirementTests.Run(check);
    }
}
