/*
 * Builds an ss2 summary from a scan carrying evidence fields, then checks format, completeness,
 * counts, link dictionary, lot grouping and identity evidence through the supplied callback.
 */
using System.Text;
using System.Text.Json;

namespace GarsaNia;

internal static class ScanSummaryV2Tests
{
    internal static void Run(Action<bool, string> check)
    {
        // Rows three and four are identical and share the extras u,0, so they must merge into one
        // lot of count 2, leaving item 100 with three lots and item 200 with one.
        string raw = "100:1:100:0:1;100:2:220:0:1;100:4:500:0:2;100:4:500:0:2;200:1:900:0:1";
        // The link dictionary holds one hex-encoded entry, so link index 1 in the extras stays
        // within range; the catalog fields are present in the input, but Build never reads them.
        using var document = JsonDocument.Parse(ScanSummaryV2.Build("AuctionArbitrageDB = { [\"scans\"] = { [\"market\"]=\"CAMWOW CN1 Realm 1 PvE|Horde|cn\",[\"realm\"]=\"CAMWOW CN1 Realm 1 PvE\",[\"faction\"]=\"Horde\",[\"region\"]=\"cn\",[\"timestamp\"]=1795340000,[\"listingCount\"]=5,[\"build\"]=70959,[\"addonVersion\"]=\"0.3.60\",[\"full\"]=true,[\"skipped\"]=0,[\"evidenceVersion\"]=1,[\"listingExtras\"]=\"1,1;1,1;u,0;u,0;0,1\",[\"linkDictionary\"]=\"" + Convert.ToHexString(Encoding.UTF8.GetBytes("|cff|Hitem:100:1|h[测试]|h|r")) + "\",[\"timeBands\"]=\"1:0:300;2:300:900\",[\"itemCatalog\"]=\"100,01,s%s,s%s,s%s,n1,n1,s%s,n1,n1,n1,n1,n1,s%sn1,n1,n1,n1,n1,n1\",[\"catalogLocale\"]=\"zhCN\",[\"catalogVersion\"]=2,[\"identityVersion\"]=1,[\"gameFlavor\"]=\"forever\",[\"identitySource\"]=\"forever-preset-api\",[\"identityRegion\"]=\"cn\",[\"rulePvP\"]=\"false\",[\"ruleRP\"]=\"false\",[\"ruleHardcore\"]=\"false\",[\"identitySide\"]=\"Horde\",[\"identityAuctionMethod\"]=\"npc-faction\",[\"identityPreset\"]=\"1\",[\"identityClientVersion\"]=\"1.60.1\",[\"data\"]=\"" + raw + "\"} } }"));
        var root = document.RootElement;
        check(root.GetProperty("f").GetString() == ScanSummaryV2.Format, "ss2 format is explicit");
        check(root.GetProperty("full").GetBoolean() && root.GetProperty("sk").GetInt64() == 0, "ss2 preserves completeness");
        check(root.GetProperty("lc").GetInt32() == 5 && root.GetProperty("ic").GetInt32() == 2, "ss2 preserves counts");
        check(root.GetProperty("links").GetArrayLength() == 1, "ss2 keeps a de-duplicated link dictionary");
        var group = root.GetProperty("i")[0];
        check(group[0].GetInt64() == 100 && group[1].GetArrayLength() == 3, "ss2 keeps exact indivisible lot groups");
        var multiplicity = group[1].EnumerateArray().Single(row => row[0].GetInt64() == 500);
        // Lot rows are [bid, quantity, timeLeft, count, linkIndex, flag, buyout], so index 3 holds
        // the count 2 and index 5 holds -1 from the u flag.
        check(multiplicity[3].GetInt32() == 2 && multiplicity[5].GetInt32() == -1, "ss2 preserves multiplicity and completeness flag " + multiplicity.GetRawText());
        check(!root.TryGetProperty("cat", out _), "public ss2 omits catalog");
        check(root.GetProperty("id").GetProperty("identityVersion").GetInt32() == 1, "ss2 keeps identity evidence");
    }
}
