/*
 * Drives BuildScanBatch and SendBatch against fixed transfers and a fake HTTP handler, reporting
 * each expectation to the check callback as a pass flag and a description. It covers batch
 * rotation and wrap-around, the split between review and failed, event delivery despite a failed
 * scan post, retry of a rejected event, daily renewal of the plugin event, and the size and field
 * set of the scan body.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace GarsaNia;

internal static class OperationsTelemetryTests
{
    /// <summary>
    /// This fake transport throws on a wrong bearer value or a lost account token and records event
    /// kinds in order. It fails the first scan post with an exception and the first first_start
    /// post with a 429.
    /// </summary>
    private sealed class Handler : HttpMessageHandler
    {
        internal readonly List<string> Kinds = new();
        internal int TraceBytes;
        internal bool TraceShape;
        /// <summary>
        /// Each flag clears after its first failure, so only the first matching post fails.
        /// </summary>
        private bool failTrace = true, failFirst = true;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            if (request.Headers.Authorization?.ToString() != "Bearer fixture-device") throw new Exception("telemetry authentication header");
            var body = await request.Content!.ReadAsByteArrayAsync(token);
            using var data = JsonDocument.Parse(body);
            if (request.RequestUri!.AbsolutePath == "/ops/scan-stages")
            {
                TraceBytes = body.Length;
                var scan = data.RootElement.GetProperty("scans")[0];
                // The sorted property names must equal the seven ScanStage fields, so any extra
                // field fails the shape check.
                TraceShape = scan.EnumerateObject().Select(property => property.Name).Order().SequenceEqual(["client_now", "discovered", "id", "market", "received", "state", "upload_started"]);
                // The throw comes after size and shape are recorded, so the later check still sees
                // them.
                if (failTrace) { failTrace = false; throw new HttpRequestException("fixture transport failure"); }
            }
            else
            {
                var kind = data.RootElement.GetProperty("kind").GetString()!;
                Kinds.Add(kind);
                if (data.RootElement.GetProperty("account_token").GetString() != "fixture-account") throw new Exception("account snapshot lost");
                // 429 is not a success status, so Post returns false and the first_start key is
                // not stored.
                if (kind == "first_start" && failFirst) { failFirst = false; return new HttpResponseMessage((HttpStatusCode)429); }
            }
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }

    internal static void Run(Action<bool, string> check)
    {
        var cursor = 0;
        // The 45 transfers are discovered a second apart and completed at the test's now, so all
        // are eligible. The legacy entry has DiscoveredAt 0 and is excluded, which is why the
        // batches hold exactly 45 distinct ids.
        var transfers = Enumerable.Range(0, 45).Select(i => new Transfer
        {
            Id = i.ToString().PadLeft(64, 'a'), Market = "forever.normal.horde.us", DiscoveredAt = 1_794_417_900 + i,
            CompletedAt = 1_794_418_000, Status = "上传成功",
        }).ToList();
        transfers.Add(new Transfer { Id = "legacy", CompletedAt = 1_794_418_000, Status = "上传成功" });
        var first = OperationsTelemetry.BuildScanBatch(transfers, 1_794_418_000, ref cursor);
        var second = OperationsTelemetry.BuildScanBatch(transfers, 1_794_418_000, ref cursor);
        var third = OperationsTelemetry.BuildScanBatch(transfers, 1_794_418_000, ref cursor);
        check(first.Length == 20 && second.Length == 20 && third.Length == 5 &&
            first.Concat(second).Concat(third).Select(s => s.id).Distinct().Count() == 45,
            "telemetry rotates every eligible scan in bounded batches");
        // After 20, 20 and 5, the cursor equals the eligible count of 45, so this call wraps to 0
        // and repeats the first id.
        check(OperationsTelemetry.BuildScanBatch(transfers, 1_794_418_000, ref cursor)[0].id == first[0].id,
            "telemetry revisits batches for retry without deleting transfers");
        var stages = new[] {
            new Transfer { Id = "review", DiscoveredAt = 1_794_417_700, CompletedAt = 1_794_418_000, Status = "需要处理", Detail = "扫描已在服务器单独保留，等待平台核实" },
            new Transfer { Id = "failed", DiscoveredAt = 1_794_417_701, CompletedAt = 1_794_418_000, Status = "需要处理", Detail = "设备凭证失效" }};
        var stageCursor = 0;
        // Ordering by DiscoveredAt puts review before failed.
        var quarantineBatch = OperationsTelemetry.BuildScanBatch(stages, 1_794_418_000, ref stageCursor);
        check(quarantineBatch.Select(s => s.state).SequenceEqual(["review", "failed"]),
            "review quarantine is separate from genuine upload failure");
        using var handler = new Handler();
        using var client = new HttpClient(handler);
        // A fresh account id keeps these dedup keys from colliding with keys already in the static
        // sent dictionary.
        var accountId = "fixture-" + Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.FromUnixTimeSeconds(1_794_418_000);
        // The scan post throws and Post swallows it, all three events still post, and first_start
        // gets the 429.
        OperationsTelemetry.SendBatch(client, first, "fixture-device", "fixture-account", accountId, true, true, now).GetAwaiter().GetResult();
        check(handler.Kinds.SequenceEqual(["first_start", "install_complete", "plugin_detected"]),
            "scan transport failure does not suppress installation and plugin events");
        // On this second call, first_start posts again and succeeds, while the already-keyed
        // install_complete and plugin_detected are skipped.
        OperationsTelemetry.SendBatch(client, first, "fixture-device", "fixture-account", accountId, true, true, now).GetAwaiter().GetResult();
        check(handler.Kinds.Count(k => k == "first_start") == 2 && handler.Kinds.Count(k => k == "install_complete") == 1,
            "failed event retries while successful events stay deduplicated");
        // A day later, only the day part of the plugin_detected key changes, so it alone posts
        // again.
        OperationsTelemetry.SendBatch(client, first, "fixture-device", "fixture-account", accountId, true, true, now.AddDays(1)).GetAwaiter().GetResult();
        check(handler.Kinds.Count(k => k == "plugin_detected") == 2 && transfers.Count == 46, "plugin observation renews daily without changing upload queue");
        check(handler.TraceBytes < 8192 && handler.TraceShape, "real JSON scan request fits server limit and contains timing fields only");
    }
}
