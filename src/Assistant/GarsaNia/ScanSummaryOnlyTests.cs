/*
 * Runs SyncEngine.Tick against an in-memory HTTP handler to check which upload path a scan takes,
 * depending on the server's summary capability and its summary answer. There are four scenarios,
 * each with a fresh transfer from the same Source. They cover ss2 advertised and accepted, no
 * capability (404), a 422 summary answer, and a 500 summary answer followed by a second tick. The
 * fake Server counts summary and raw uploads, so each check can see which path was used.
 */
namespace GarsaNia;
using System.Text;
using System.Text.Json;

static class ScanSummaryOnlyTests {
    const string Source = "AuctionArbitrageDB = { [\"scans\"] = { [\"market\"]=\"CAMWOW CN1 Realm 1 PvE|Horde|cn\",[\"realm\"]=\"CAMWOW CN1 Realm 1 PvE\",[\"faction\"]=\"Horde\",[\"region\"]=\"cn\",[\"timestamp\"]=1795340000,[\"listingCount\"]=5,[\"build\"]=70959,[\"addonVersion\"]=\"0.3.61\",[\"full\"]=true,[\"skipped\"]=0,[\"identityVersion\"]=1,[\"gameFlavor\"]=\"forever\",[\"identitySource\"]=\"forever-preset-api\",[\"identityRegion\"]=\"cn\",[\"rulePvP\"]=\"false\",[\"ruleRP\"]=\"false\",[\"ruleHardcore\"]=\"false\",[\"identitySide\"]=\"Horde\",[\"identityAuctionMethod\"]=\"npc-faction\",[\"identityPreset\"]=\"1\",[\"identityClientVersion\"]=\"1.60.1\",[\"data\"]=\"100:1:100:0:1;100:2:220:0:1;100:4:500:0:2;200:1:900:0:1;200:1:920:0:1\"} } }";
    internal static void Run(Action<bool, string> check) {
        // LocalStore.Root is static, shared state. It is saved here and restored in finally, even
        // when a check throws.
        string original = LocalStore.Root;
        string root = Path.Combine(Path.GetTempPath(), "meltato-summary-only-" + Guid.NewGuid().ToString("N"));
        LocalStore.Root = root;
        // Root is switched first, so LocalStore.Queue is read after the switch.
        Directory.CreateDirectory(LocalStore.Queue);
        try {
            Transfer supported = Transfer();
            using (var server = new Server(capability: true, summaryStatus: System.Net.HttpStatusCode.OK)) {
                using var engine = new SyncEngine(new() { Consent = true, Credential = LocalStore.Protect("test-only"), Transfers = [supported] }, server, null, "auto");
                // Tick is async, and GetAwaiter().GetResult() blocks, so the checks run only after
                // the whole tick has finished.
                engine.Tick(false).GetAwaiter().GetResult();
                check(supported.Status == "上传成功" && supported.ScanSummaryStatus == "已接收", "ss2-only upload completes without raw transfer");
                check(server.RawUploads == 0 && server.SummaryUploads == 1, "ss2 capability prevents redundant raw upload");
                using JsonDocument document = JsonDocument.Parse(server.SummaryBody);
                // SummaryBody holds the request text after any gzip decoding, so the format check
                // works whether or not the body was compressed.
                check(document.RootElement.TryGetProperty("summary", out var summary) && summary.TryGetProperty("f", out var format) && format.GetString() == "ss2",
                    "ss2-only sends the complete aggregate format: " + server.SummaryBody);
            }
            Transfer legacy = Transfer();
            // With direct: true, the raw endpoint answers 200 "inserted" at once instead of 202
            // with a queue id, and the check expects success after a single tick.
            using (var server = new Server(capability: false, summaryStatus: System.Net.HttpStatusCode.OK, direct: true)) {
                var preferences = new Preferences() { Consent = true, Credential = LocalStore.Protect("test-only") };
                preferences.Transfers = [legacy];
                using var engine = new SyncEngine(preferences, server, null, "auto");
                engine.Tick(false).GetAwaiter().GetResult();
                check(legacy.Status == "上传成功" && server.RawUploads == 1 && server.SummaryUploads == 0,
                    "missing ss2 capability falls back to the legacy raw path");
            }
            Transfer rejected = Transfer();
            using (var server = new Server(capability: true, summaryStatus: (System.Net.HttpStatusCode)422, direct: true)) {
                var preferences = new Preferences() { Consent = true, Credential = LocalStore.Protect("test-only") };
                preferences.Transfers = [rejected];
                using var engine = new SyncEngine(preferences, server, null, "auto");
                engine.Tick(false).GetAwaiter().GetResult();
                // Here the capability is advertised, so the raw upload only happens as a fallback
                // after the 422 summary answer.
                check(rejected.Status == "上传成功" && rejected.SummaryFallback && server.RawUploads == 1,
                    "summary validation failure falls back to raw without losing the scan");
            }
            Transfer transient = Transfer();
            using (var server = new Server(capability: true, summaryStatus: System.Net.HttpStatusCode.InternalServerError, direct: true)) {
                var preferences = new Preferences() { Consent = true, Credential = LocalStore.Protect("test-only") };
                preferences.Transfers = [transient];
                using var engine = new SyncEngine(preferences, server, null, "auto");
                engine.Tick(false).GetAwaiter().GetResult();
                check(transient.Status == "等待摘要入库" && server.SummaryUploads == 1 && server.RawUploads == 0,
                    "first transient summary failure retries summary without raw fallback");
                // RetryAt is cleared before the second tick. The check after it expects a second
                // summary attempt and one raw upload from that same tick.
                transient.RetryAt = 0;
                engine.Tick(false).GetAwaiter().GetResult();
                check(transient.Status == "上传成功" && server.SummaryUploads == 2 && server.RawUploads == 1,
                    "repeated summary server failure falls back to raw safely");
            }
        } finally {
            LocalStore.Root = original;
            if (Directory.Exists(root)) InstallFiles.DeleteTree(root);
        }
    }
    /// <summary>
    /// Single throws unless Source yields exactly one scan. The whole Source text is then written
    /// to the transfer's payload file, so each scenario starts from an identical file.
    /// </summary>
    static Transfer Transfer() {
        Transfer transfer = ScanReader.Parse(Source).Single().Transfer;
        File.WriteAllText(transfer.PayloadFile, Source);
        return transfer;
    }
    /// <summary>
    /// A fake handler that routes by path. Its counters and SummaryBody are read by the checks
    /// after each tick. Any path not listed throws, so an unexpected request makes the tick fail.
    /// </summary>
    sealed class Server : HttpMessageHandler {
        readonly bool summaryOnlyCapability, directAccepted;
        readonly System.Net.HttpStatusCode summaryStatus;
        internal int RawUploads, SummaryUploads;
        internal string SummaryBody = "";
        internal Server(bool capability, System.Net.HttpStatusCode summaryStatus, bool direct = false) {
            summaryOnlyCapability = capability;
            this.summaryStatus = summaryStatus;
            directAccepted = direct;
        }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
            string path = request.RequestUri!.AbsolutePath;
            if (path == "/api/contributions/receipts") return Reply("{\"receipts\":[]}");
            if (path == "/api/addon-market-prices") return Reply("{\"version\":1,\"generated_at\":1792100000,\"markets\":{}}");
            if (path == "/api/contributions/scan-summary-capabilities") {
                // With the capability flag set, this answers ss2 with summary_only true; without
                // it, it answers 404 with an empty object.
                return summaryOnlyCapability ? Reply("{\"formats\":[\"ss2\"],\"summary_only\":true}") : Reply("{}", System.Net.HttpStatusCode.NotFound);
            }
            if (path == "/api/contributions/scan-summary") {
                SummaryUploads++;
                byte[] body = await request.Content!.ReadAsByteArrayAsync(token);
                // A body sent with Content-Encoding gzip is decompressed before it is stored, so
                // SummaryBody holds decoded text either way.
                if (request.Content.Headers.ContentEncoding.Contains("gzip")) {
                    using var input = new MemoryStream(body);
                    using var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress);
                    using var output = new MemoryStream();
                    await gzip.CopyToAsync(output, token);
                    body = output.ToArray();
                }
                SummaryBody = Encoding.UTF8.GetString(body);
                // A 200 answer carries inserted true; any other configured status carries a detail
                // message with that status code.
                return Reply(summaryStatus == System.Net.HttpStatusCode.OK ? "{\"inserted\":true}" : "{\"detail\":\"summary rejected\"}", summaryStatus);
            }
            if (path == "/api/contributions/preflight") {
                // The fake preflight always asks for an upload, with a reservation of 48 'a'
                // characters.
                return Reply("{\"action\":\"upload\",\"reservation\":\"" + new string('a', 48) + "\"}");
            }
            if (path == "/api/contributions/scans") {
                RawUploads++;
                if (directAccepted) return Reply("{\"inserted\":true}");
                // In queued mode the answer is 202 with a 64-character queue_id. Paths under
                // queue/ below always report inserted.
                return Reply(JsonSerializer.Serialize(new { inserted = true, queue_id = new string('a', 64) }), System.Net.HttpStatusCode.Accepted);
            }
            if (path.StartsWith("/api/contributions/queue/")) return Reply("{\"inserted\":true}");
            throw new InvalidOperationException("Unexpected test path " + path);
        }
        /// <summary>
        /// StringContent defaults to text/plain in UTF-8; no JSON media type is set on these
        /// replies.
        /// </summary>
        static HttpResponseMessage Reply(string text, System.Net.HttpStatusCode code = System.Net.HttpStatusCode.OK) =>
            new(code) { Content = new StringContent(text) };
    }
}
