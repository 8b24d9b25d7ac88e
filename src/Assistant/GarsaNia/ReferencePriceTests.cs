/*
 * Runs the reference-price tests, reporting each outcome through the supplied check callback as a
 * pass flag plus a description. The first part exercises WebMarketPrices.Merge and ToLua on Lua
 * text built from single-market JSON packs, along with DeskHistory.Parse. The second part points
 * LocalStore at a temporary root and drives SyncEngine against the in-memory Server handler,
 * reaching its private QueueReference and RefreshWebPrices methods by reflection. The integration
 * checks run in a fixed order and share one server, one preferences object and one Lua file, so
 * each expected counter or file state depends on the steps before it.
 */
using System.Text;
using System.Text.Json;

namespace GarsaNia;

internal static class ReferencePriceTests
{
    internal static void Run(Action<bool, string> check)
    {
        // Pack builds a one-market JSON document with item "123" priced as [price, 7], and as_of
        // and generated_at both set to time, so the time argument decides which of two packs for
        // the same market counts as newer.
        string Pack(string market, long time, int price) => JsonSerializer.Serialize(new
        {
            version = 1,
            generated_at = time,
            markets = new Dictionary<string, object?> { [market] = new { as_of = time, generated_at = time, items = new Dictionary<string, int[]> { ["123"] = [price, 7] } } }
        });
        // Every timestamp below is an offset from this Unix-seconds value, so the newer/older
        // comparisons hold whenever the test runs.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string recent = WebMarketPrices.ToLua(Pack("forever.normal.horde.cn", now - 7776000, 100));
        // The stub holds only the header comment and the global table assignment, the same shape
        // as an addon file that has never received prices.
        string empty = "-- Public reference prices are supplied by the synchronizer.\r\nMeltaToWebPrices = MeltaToWebPrices or {}\r\n";
        // Matching on the "{price,7," prefix tests the stored price pair without depending on any
        // later fields of the Lua entry.
        check(WebMarketPrices.Merge(empty, Pack("forever.normal.horde.cn", now, 300)).Contains("{300,7,"), "independent addon empty stub accepts first reference download");
        string twoMarkets = WebMarketPrices.Merge(recent, Pack("forever.pvp.alliance.cn", now - 10, 200));
        check(twoMarkets.Contains("forever.normal.horde.cn") && twoMarkets.Contains("forever.pvp.alliance.cn") && twoMarkets.Contains("{100,7,") && twoMarkets.Contains("{200,7,"), "single-market update retains other markets indefinitely");
        string replaced = WebMarketPrices.Merge(twoMarkets, Pack("forever.normal.horde.cn", now, 300));
        check(replaced.Contains("{300,7,") && replaced.Contains("{200,7,") && !replaced.Contains("{100,7,"), "only confirmed market is replaced");
        // The pack at now-20 is older than the stored one at now, so Merge has to return its input
        // unchanged, which is compared here by exact string equality.
        check(WebMarketPrices.Merge(replaced, Pack("forever.normal.horde.cn", now - 20, 50)) == replaced, "older retry cannot replace newer market prices");
        // Merges tw at 410, then kr at 520, then tw again at now+1 with 430, so the later tw pack
        // must replace 410 while kr keeps 520.
        string twoRegions = WebMarketPrices.Merge(WebMarketPrices.Merge(WebMarketPrices.Merge(replaced, Pack("forever.pvp.alliance.tw", now, 410)), Pack("forever.pvp.alliance.kr", now, 520)), Pack("forever.pvp.alliance.tw", now + 1, 430));
        check(twoRegions.Contains("forever.pvp.alliance.tw") && twoRegions.Contains("forever.pvp.alliance.kr") && twoRegions.Contains("{430,7,") && twoRegions.Contains("{520,7,") && !twoRegions.Contains("{410,7,"), "same item has independent Taiwan and Korea reference prices");
        // The desk request text has the form "timestamp|market|item", and Parse is tried with both
        // flag values.
        string tw = $"MeltaToDeskRequest = \"{now}|forever.pvp.alliance.tw|123\"";
        check(DeskHistory.Parse(tw, true)?.Market == "forever.pvp.alliance.tw" && DeskHistory.Parse(tw, false)?.Market == "forever.pvp.alliance.tw", "Taiwan reference status matches the market while tiered history supports the same region");
        // Removing generated_at from the market entry gives the older Lua shape; merging a
        // different market into it must still keep the price 100.
        string legacy = System.Text.RegularExpressions.Regex.Replace(recent, ",generated_at=\\d+,items=", ",items=");
        check(WebMarketPrices.Merge(legacy, Pack("forever.pvp.alliance.cn", now, 200)).Contains("{100,7,"), "legacy full-market Lua migrates without loss");
        // 本地磁盘不可信，任何异常输入都不得整文件重建丢弃
        foreach (string broken in new[] { "MeltaToWebPrices={version=1};os.execute('bad')", recent + "junk", empty + "os.execute('bad')" })
        {
            // Each broken input (a statement after the table, trailing junk, an appended call)
            // must make Merge throw InvalidDataException; a return leaves refused false, and any
            // other exception type escapes the test.
            bool refused = false;
            try { WebMarketPrices.Merge(broken, Pack("forever.normal.horde.cn", now, 300)); }
            catch (InvalidDataException) { refused = true; }
            check(refused, "malformed local Lua cannot be executed or silently discarded");
        }
        // Swapping the key to "456" makes the newer normal-horde pack list only item 456, so
        // finding both 123 at 300 and 456 at 400 shows that Merge unions items within a market.
        string unionSeed = WebMarketPrices.Merge(replaced, Pack("forever.normal.horde.cn", now + 1, 400).Replace("\"123\"", "\"456\""));
        check(unionSeed.Contains("[123]={300,7,") && unionSeed.Contains("[456]={400,7,"), "new inventory preserves previously known missing items and their timestamps");
        // The cross product gives six names, normal and pvp each paired with horde, alliance and
        // neutral.
        string[] markets = new[] { "normal", "pvp" }.SelectMany(_ => new[] { "horde", "alliance", "neutral" }, (rule, side) => $"forever.{rule}.{side}.cn").ToArray();
        // many starts empty, so the first Merge must also accept an empty string as existing
        // content.
        string many = "";
        foreach (string market in markets)
        {
            var entries = Enumerable.Range(1, 10_000).ToDictionary(i => i.ToString(), i => new[] { i, 7 });
            string text = JsonSerializer.Serialize(new { version = 1, generated_at = now, markets = new Dictionary<string, object?> { [market] = new { as_of = now, generated_at = now, items = entries } } });
            many = WebMarketPrices.Merge(many, text);
        }
        // The regex counts "[digits]={" entries; 6 markets × 10,000 items = 60,000, so no item is
        // lost or duplicated across markets.
        check(markets.All(market => many.Contains(market)) && System.Text.RegularExpressions.Regex.Matches(many, "\\[\\d+\\]=\\{").Count == 60_000, "six reference markets retain ten thousand item prices each");
        check(Encoding.UTF8.GetByteCount(many) < 48 * 1024 * 1024, "six market reference exports fit the independent 48 MiB budget");

        // LocalStore.Root is shared static state, so it is saved here and restored in finally.
        string previous = LocalStore.Root;
        string temporary = Path.Combine(Path.GetTempPath(), "meltato-reference-" + Guid.NewGuid().ToString("N"));
        LocalStore.Root = temporary;
        Directory.CreateDirectory(LocalStore.Queue);
        try
        {
            string game = Path.Combine(temporary, "_forever_");
            string addon = Path.Combine(Games.AddonDirectory(game), "MELTATO");
            Directory.CreateDirectory(addon);
            File.WriteAllText(Path.Combine(addon, "MELTATO.toc"), "test");
            string path = Path.Combine(addon, "MeltaToWebPrices.lua");
            // The file starts with twoMarkets so later checks can confirm that pvp.alliance.cn
            // survives downloads for another market.
            File.WriteAllText(path, twoMarkets);
            // A single Server serves every engine below, so its counters accumulate; Downloads ==
            // 2 later counts requests from here on.
            using var server = new Server(Pack("forever.normal.horde.cn", now, 300));
            var preferences = new Preferences { Consent = true, Credential = LocalStore.Protect("test") };
            using (var idleEngine = new SyncEngine(preferences, server))
            {
                // Two ticks with no pending reference update must not send any request to the
                // download path.
                idleEngine.Tick(false).GetAwaiter().GetResult();
                idleEngine.Tick(false).GetAwaiter().GetResult();
            }
            check(server.Downloads == 0, "idle synchronizer never polls reference prices");
            using (var queueEngine = new SyncEngine(preferences, server))
            {
                var first = new Transfer { Id = "market-isolation", Market = "CN1 Realm 2 PvE|Horde|cn", Timestamp = now, Count = 1 };
                // Both scans reuse one Transfer and one payload file and differ only in
                // auctionMapID, so two pending entries afterwards show that they are keyed apart.
                foreach (int mapID in new[] { 1, 210 })
                {
                    string content = "{[\"market\"]=\"" + first.Market + "\",[\"realm\"]=\"CN1 Realm 2 PvE\",[\"faction\"]=\"Horde\",[\"region\"]=\"cn\",[\"timestamp\"]=" + now + ",[\"evidenceVersion\"]=1,[\"auctionMapID\"]=" + mapID + "}";
                    File.WriteAllText(first.PayloadFile, content);
                    queueEngine.GetType().GetMethod("QueueReference", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(queueEngine, [first]);
                }
                check(preferences.ReferenceUpdates.Count == 2, "faction and neutral scans cannot overwrite each other's pending reference update");
                // Clearing leaves the "source" entry added below as the only pending update.
                preferences.ReferenceUpdates.Clear();
                File.Delete(first.PayloadFile);
            }
            preferences.GameFolders.Add(game);
            preferences.ReferenceUpdates["source"] = new ReferenceUpdate { Metadata = new Dictionary<string, object?> { ["market"] = "source", ["timestamp"] = now } };
            // Saving and reloading means the engine receives the pending update from disk, as it
            // would after a restart.
            LocalStore.Save(preferences);
            preferences = LocalStore.Load();
            using var engine = new SyncEngine(preferences, server);
            // Refresh calls the private RefreshWebPrices and blocks on the Task it returns.
            void Refresh() => ((Task)typeof(SyncEngine).GetMethod("RefreshWebPrices", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(engine, null)!).GetAwaiter().GetResult();
            // With Fail set, the server answers 503 even when the request carries If-None-Match.
            server.Fail = true;
            Refresh();
            check(File.ReadAllText(path) == twoMarkets && preferences.ReferenceUpdates.Count == 1 && preferences.ReferenceUpdates["source"].RetryAt > now, "failed download retains data and persists only a download retry");
            check(LocalStore.Load().ReferenceUpdates["source"].LastError.Contains("503") && engine.ReferenceDisplay(game).Stale && engine.PriceStatus.Contains("自动重试"), "download error persists with HTTP reason and visible retry warning");
            // RetryAt is still in the future, so this call must not reach the server and Downloads
            // stays at 1.
            Refresh();
            check(server.Downloads == 1, "download failure observes retry delay");
            server.Fail = false;
            // Zeroing RetryAt makes the pending update due at once.
            preferences.ReferenceUpdates["source"].RetryAt = 0;
            Refresh();
            check(preferences.ReferenceUpdates.Count == 0 && LocalStore.Load().ReferenceUpdates.Count == 0 && File.ReadAllText(path).Contains("{300,7,") && File.ReadAllText(path).Contains("forever.pvp.alliance.cn"), "pending update survives restart then atomically merges and clears");
            // Nothing is pending now, so no request is sent and Downloads stays at 2.
            Refresh();
            check(server.Downloads == 2 && server.Uploads == 0, "completed reference update neither repeats nor uploads a scan");
            string currentAfterDownload = File.ReadAllText(path);
            // An empty pending entry triggers another refresh; Conditionals == 1 shows that this
            // request carried If-None-Match and got a 304.
            preferences.ReferenceUpdates["source"] = new();
            Refresh();
            check(server.Conditionals == 1 && preferences.ReferenceUpdates.Count == 0 && File.ReadAllText(path) == currentAfterDownload, "unchanged published version transfers no body and retains local data");
            // With the local file gone, Conditionals must stay at 1, so the engine has to send an
            // unconditional request and write the full body.
            File.Delete(path);
            preferences.ReferenceUpdates["source"] = new();
            Refresh();
            check(server.Conditionals == 1 && File.ReadAllText(path).Contains("{300,7,") && preferences.ReferenceUpdates.Count == 0, "missing local cache forces a full download instead of accepting not-modified");
            File.WriteAllText(path, empty);
            preferences.ReferenceUpdates["source"] = new();
            Refresh();
            check(File.ReadAllText(path).Contains("{300,7,") && preferences.ReferenceUpdates.Count == 0, "real standalone stub downloads writes and clears persisted retry");
            string corrupt = empty + "unexpected content";
            File.WriteAllText(path, corrupt);
            preferences.ReferenceUpdates["source"] = new();
            Refresh();
            check(File.ReadAllText(path) == corrupt && preferences.ReferenceUpdates["source"].LastError.Contains("格式校验失败"), "invalid reference file is preserved with format failure reason");
            // ReferenceFailure is static and maps an exception type to a user-facing message.
            check(SyncEngine.ReferenceFailure(new UnauthorizedAccessException()).Contains("权限") && SyncEngine.ReferenceFailure(new IOException()).Contains("读写失败") && SyncEngine.ReferenceFailure(new OperationCanceledException()).Contains("超时"), "reference errors distinguish permission disk and timeout failures");
        }
        finally
        {
            LocalStore.Root = previous;
            // Deletes the whole temporary tree, including the saved preferences and queue.
            Directory.Delete(temporary, true);
        }
    }

    /// <summary>
    /// Stands in for the web service inside the HTTP pipeline and counts requests by path, so the
    /// tests can assert how many downloads, conditional requests and uploads happened.
    /// </summary>
    private sealed class Server : HttpMessageHandler
    {
        private readonly string payload;
        internal int Downloads;
        internal int Uploads;
        internal int Conditionals;
        internal bool Fail;
        public Server(string payload) { this.payload = payload; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            string path = request.RequestUri!.AbsolutePath;
            if (path == "/api/addon-market-prices")
            {
                Downloads++;
                // Fail is checked first, so a failing server answers 503 even to a conditional
                // request.
                if (!Fail && request.Headers.Contains("If-None-Match"))
                {
                    Conditionals++;
                    return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.NotModified));
                }
                // Each full response carries the same quoted 64-character ETag, which a later
                // request can send back in If-None-Match.
                return Task.FromResult(new HttpResponseMessage((System.Net.HttpStatusCode)(Fail ? 503 : 200)) { Content = new StringContent(payload), Headers = { ETag = new("\"" + new string('a', 64) + "\"") } });
            }
            if (path == "/api/contributions/scans") { Uploads++; }
            // All other paths get 200 with an empty receipts list.
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("{\"receipts\":[]}") });
        }
    }
}
