/*
 * Checks the summary shadow against an in-memory handler in three scenarios on a temporary
 * LocalStore root. With the shadow disabled, no summary call may be made. A 422 summary answer
 * must leave the raw upload successful and show the rejection only in the summary status and
 * detail. A queued raw upload must pass its queue id into the summary request. The handler records
 * the count, authorization header, queue id and body of the summary requests, which go to
 * scan-summaries.
 */
namespace GarsaNia;
static class ScanSummaryShadowTests {
    const string Source = "AuctionArbitrageDB = { [\"scans\"] = { [\"market\"]=\"CAMWOW CN1 Realm 1 PvE|Horde|cn\",[\"realm\"]=\"CAMWOW CN1 Realm 1 PvE\",[\"faction\"]=\"Horde\",[\"region\"]=\"cn\",[\"timestamp\"]=1795340000,[\"listingCount\"]=5,[\"build\"]=70959,[\"addonVersion\"]=\"0.3.60\",[\"full\"]=true,[\"skipped\"]=0,[\"data\"]=\"100:1:100:0:1;100:2:220:0:1;100:4:500:0:2;200:1:900:0:1;200:1:920:0:1\"} } }";
    // Runs the real SyncEngine raw-success path against adversarial ss1/queue
    // responses. Raw accepted/confirmed data must remain authoritative.
    internal static void Run(Action<bool, string> check) {
        // LocalStore.Root is static, so it is saved here and restored in finally.
        string original = LocalStore.Root;
        string root = Path.Combine(Path.GetTempPath(), "meltato-summary-shadow-" + Guid.NewGuid().ToString("N"));
        LocalStore.Root = root;
        Directory.CreateDirectory(LocalStore.Queue);
        try {
            Transfer disabled = Transfer();
            using (var server = new Server(direct: true)) {
                // shadow is passed by name. With direct raw acceptance one tick is enough, and the
                // check requires zero summary calls.
                using var engine = new SyncEngine(new() { Consent = true, Credential = LocalStore.Protect("test-only"), Transfers = [disabled] }, server, shadow: false);
                engine.Tick(false).GetAwaiter().GetResult();
                check(disabled.Status == "上传成功" && server.SummaryCalls == 0, "summary shadow is disabled unless explicitly enabled");
            }
            Transfer rejected = Transfer();
            using (var server = new Server(summaryRejected: true)) {
                // The raw upload is queued (202 with a queue id) here. The scenario runs two
                // ticks, clearing RetryAt between them, and checks only after the second.
                using var engine = new SyncEngine(new() { Consent = true, Credential = LocalStore.Protect("test-only"), Transfers = [rejected] }, server, shadow: true);
                engine.Tick(false).GetAwaiter().GetResult();
                rejected.RetryAt = 0;
                engine.Tick(false).GetAwaiter().GetResult();
                check(rejected.Status == "上传成功" && !rejected.Pending, "summary rejection never changes the successful raw upload");
                check(rejected.ScanSummaryStatus == "验证未通过" && rejected.ScanSummaryDetail.Contains("HTTP 422"), "summary rejection is isolated in shadow status");
                // The bearer token must be the plain "test-only" text behind the protected
                // credential. SummaryCalls must be exactly 1 after two ticks, so the 422 answer is
                // not retried.
                check(server.SummaryCalls == 1 && server.SummaryAuth == "Bearer test-only", "summary uses the original device credential (calls=" + server.SummaryCalls + ", auth=" + server.SummaryAuth + ")");
            }
            Transfer queued = Transfer();
            using (var server = new Server()) {
                using var engine = new SyncEngine(new() { Consent = true, Credential = LocalStore.Protect("test-only"), Transfers = [queued] }, server, shadow: true);
                engine.Tick(false).GetAwaiter().GetResult();
                queued.RetryAt = 0;
                engine.Tick(false).GetAwaiter().GetResult();
                check(queued.Status == "上传成功" && queued.ScanSummaryStatus == "已接收", "verified summary is recorded after raw upload success");
                // Sixty-four 'a' characters is the queue_id the fake raw endpoint returns in
                // queued mode, so equality shows the summary carries that receipt.
                check(server.SummaryCalls == 1 && server.SummaryQueueId == new string('a', 64), "summary is bound to the server queue receipt");
                using System.Text.Json.JsonDocument body = System.Text.Json.JsonDocument.Parse(server.SummaryBody);
                // "f" and "lc" are keys that ScanSummary.SerializeCompact writes. lc is 5 because
                // Source's data field holds five ';'-separated listings.
                check(body.RootElement.GetProperty("summary").GetProperty("f").GetString() == "ss1" && body.RootElement.GetProperty("summary").GetProperty("lc").GetInt32() == 5,
                    "summary shadow sends the compact order-book format");
            }
        } finally {
            LocalStore.Root = original;
            if (Directory.Exists(root)) InstallFiles.DeleteTree(root);
        }
    }
    /// <summary>
    /// Requires Source to parse to exactly one scan, then rewrites the payload file so every
    /// scenario starts from the same text.
    /// </summary>
    static Transfer Transfer() {
        Transfer transfer = ScanReader.Parse(Source).Single().Transfer;
        File.WriteAllText(transfer.PayloadFile, Source);
        return transfer;
    }
    sealed class Server : HttpMessageHandler {
        readonly bool directAccepted, summaryRejected;
        internal int SummaryCalls;
        internal string SummaryAuth = "", SummaryQueueId = "", SummaryBody = "";
        internal Server(bool direct = false, bool summaryRejected = false) {
            directAccepted = direct;
            this.summaryRejected = summaryRejected;
        }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
            string path = request.RequestUri!.AbsolutePath;
            if (path == "/api/contributions/receipts") return Reply("{\"receipts\":[]}");
            if (path == "/api/addon-market-prices") return Reply("{\"version\":1,\"generated_at\":1792100000,\"markets\":{}}");
            if (path == "/api/contributions/preflight") {
                return Reply("{\"action\":\"upload\",\"reservation\":\"" + new string('a', 48) + "\"}");
            }
            if (path == "/api/contributions/scan-summaries") {
                SummaryCalls++;
                SummaryAuth = request.Headers.Authorization?.ToString() ?? "";
                // The body is read as a plain string, with no gzip handling. GetProperty throws if
                // queue_id is missing, so such a request fails instead of recording an empty id.
                SummaryBody = await request.Content!.ReadAsStringAsync(token);
                using System.Text.Json.JsonDocument body = System.Text.Json.JsonDocument.Parse(SummaryBody);
                SummaryQueueId = body.RootElement.GetProperty("queue_id").GetString() ?? "";
                return Reply(summaryRejected ? "{\"detail\":\"summary mismatch\"}" : "{\"inserted\":true}", summaryRejected ? (System.Net.HttpStatusCode)422 : System.Net.HttpStatusCode.OK);
            }
            if (path.StartsWith("/api/contributions/queue/")) return Reply("{\"inserted\":true}");
            // With direct set, this answers 200 "inserted"; otherwise it answers 202 with the
            // 64-character queue_id that the summary request must echo.
            if (path == "/api/contributions/scans") return directAccepted ? Reply("{\"inserted\":true}") : Reply(System.Text.Json.JsonSerializer.Serialize(new { inserted = true, queue_id = new string('a', 64) }), System.Net.HttpStatusCode.Accepted);
            throw new InvalidOperationException("Unexpected test path " + path);
        }
        static HttpResponseMessage Reply(string text, System.Net.HttpStatusCode code = System.Net.HttpStatusCode.OK) =>
            new(code) { Content = new StringContent(text) };
    }
}
