/*
 * Checks HistoryRetention.Merge on generated history texts, then DeskHistory's handling of the
 * file on disk. A local builder writes one market's window with 200 items in each of four row
 * sections. Row times are tied to the hour and day captured once at the start, so every build
 * repeats the same timestamps whatever generated_at it is given. Successive merges test capacity,
 * empty responses, single-market refreshes, out-of-order responses and repeated downloads.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GarsaNia;

internal static class HistoryRetentionTests
{
    internal static void Run(Action<bool, string> check)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var hour = now / 3600 * 3600;
        var day = now / 86400 * 86400;
        var markets = new[] { "normal", "pvp" }.SelectMany(rule => new[] { "horde", "alliance", "neutral" }.Select(side => $"forever.{rule}.{side}.cn")).ToArray();
        // Each item gets 48 hourly rows, 30 daily rows, 864 trend samples 300 s apart and 30 trend
        // days. Trend samples run from day − 1 down to day − 258,901, within Merge's cutoff of day
        // − 259,200, so all of them are kept.
        string window(string market, long generated, int price = 100, bool empty = false) {
            var output = new StringBuilder("-- Public daily quotes. No private inventory.\nMeltaToDeskHistory={version=1,generated_at=").Append(generated).Append(",intraday_period=3600,markets={}");
            foreach (var section in new[] { "intraday", "daily" })
            {
                output.Append(",").Append(section).Append("={[\"").Append(market).Append("\"]={");
                for (var i = 1; i <= 200; i++)
                {
                    output.Append('[').Append(i).Append("]={");
                    if (!empty) for (var step = 0; step < (section == "daily" ? 30 : 48); step++)
                        {
                            var time = (section == "daily" ? day : hour) - step * (section == "daily" ? 86400 : 3600);
                            output.Append("{").Append(time).Append(",").Append(time).Append(",").Append(time + 10).Append(",")
                                .Append(price).Append(",").Append(price).Append(",").Append(price).Append(",")
                                .Append(price).Append(",false,false,10},");
                        }
                    output.Append("},");
                }
                output.Append("}}");
            }
            foreach (var section in new[] { "trend_samples", "trend_daily" })
            {
                output.Append(",").Append(section).Append("={[\"").Append(market).Append("\"]={");
                for (var i = 1; i <= 200; i++)
                {
                    output.Append('[').Append(i).Append("]={");
                    if (!empty) for (var sample = 0; sample < (section == "trend_samples" ? 864 : 30); sample++)
                        {
                            var time = section == "trend_samples" ? day - 1 - sample * 300 : day - sample * 86400;
                            output.Append("{").Append(time).Append(",").Append(price).Append(",").Append(price).Append(",").Append(price);
                            if (section == "trend_daily") output.Append(",1,").Append(time).Append(",").Append(time + 10);
                            output.Append("},");
                        }
                    output.Append("},");
                }
                output.Append("}}");
            }
            return output.Append("}\n").ToString();
        }
        // The stored text has no generated_at, so the first merge treats the response as newer.
        var saved = "MeltaToDeskHistory={version=1,markets={}}";
        foreach (var market in markets) saved = HistoryRetention.Merge(saved, window(market, now));
        // 6 markets × 200 items × 4 row sections = 4,800 item keys. The quoted market keys do not
        // match this pattern.
        check(markets.All(saved.Contains) && Regex.Matches(saved, @"\[\d+\]=\{").Count == 6 * 200 * 4,
            "six markets retain 200 items each with separate hourly and daily series");
        check(Encoding.UTF8.GetByteCount(saved) < HistoryRetention.Budget,
            $"six full market windows including three days of five-minute samples fit 96 MiB ({Encoding.UTF8.GetByteCount(saved) / 1048576.0:F2} MiB)");
        var afterEmpty = HistoryRetention.Merge(saved, window(markets[0], now + 1, empty: true));
        // Every row starts with a ten-digit timestamp, so this counts rows: 6 × 200 × 972 =
        // 1,166,400.
        check(Regex.Matches(afterEmpty, @"\{\d{10},").Count == 6 * 200 * (48 + 30 + 864 + 30),
            "empty history response cannot remove any last-good rows");
        // Stamped now + 2, this response is newer, so the second market's rows at the same
        // timestamps take price 200.
        var changed = HistoryRetention.Merge(afterEmpty, window(markets[1], now + 2, 200));
        check(markets.All(changed.Contains) && changed.Contains(",200,200,200,200,"), "one market refresh leaves five markets intact");
        // Stamped now − 100, this response is older, and all its timestamps already exist, so the
        // stored rows and generated_at stay.
        var older = HistoryRetention.Merge(changed, window(markets[1], now - 100, 50));
        check(!older.Contains(",50,50,50,50,"), "out-of-order response cannot replace newer observations");
        check(HistoryRetention.Merge(older, window(markets[1], now - 100, 50)) == older, "repeated downloads do not grow retained history");
        var scratch = Path.Combine(Path.GetTempPath(), "meltato-history-retention-" + Guid.NewGuid().ToString("N"));
        try {
            // The merged export goes into the addon folder, where DeskHistory is expected to find
            // it.
            var folder = Path.Combine(Games.AddonDirectory(scratch), "MELTATO"); Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "MeltaToDeskHistory.lua");
            File.WriteAllText(file, saved);
            DeskHistory.Prune(scratch);
            check(File.ReadAllText(file) == saved, "maintenance never expires the final six-market export");
            // The text "broken" has no history table. Write is expected to throw and leave the
            // file as it was.
            var rejected = false; try { DeskHistory.Write(scratch, "broken"); } catch (InvalidDataException) { rejected = true; }
            check(rejected && File.ReadAllText(file) == saved, "invalid update preserves the complete on-disk snapshot");
        } finally { if (Directory.Exists(scratch)) Directory.Delete(scratch, true); }
    }
}
