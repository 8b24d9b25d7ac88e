/*
 * Decides before an upload whether a scan's payload still needs sending. Metadata pulls a bounded,
 * allow-listed set of fields from the raw scan text, and returns null when a field is too long or
 * the market and timestamp don't match the Transfer. ApplySkip checks the site's preflight reply.
 * A non-skip action returns false. A skip that matches the transfer and passes a freshness rule
 * marks the transfer skipped. Anything else throws InvalidDataException. UploadPreflightTests runs
 * SyncEngine against a fake HTTP handler in twelve server modes, checking upload counts, persisted
 * state and queued reference updates.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
namespace GarsaNia;

/// <summary>Pre-transfer checks that decide whether a scan still needs to be uploaded.</summary>
static class UploadPreflight
{
    /// <summary>
    /// Returns null rather than partial metadata. Length caps are 200 for the first five fields, 64
    /// for addonVersion and 80 for identity fields. Empty fields are left out rather than stored as
    /// empty strings.
    /// </summary>
    internal static Dictionary<string, object?>? Metadata(string content, Transfer transfer)
    {
        // Reads only fixed, allow-listed metadata; oversized or mismatched fields make the caller skip the check.
        var names = new[] { "market", "realm", "faction", "region", "auctionHouse" };
        var metadata = new Dictionary<string, object?>();
        foreach (var name in names)
        {
            var value = ScanReader.Field(content, name);
            if (value.Length > 200) return null;
            if (value.Length > 0) metadata[name] = value;
        }

        // Market must be present and equal to the transfer's market, and the scan timestamp must
        // match exactly; a scan stamped one second later than transfer.Timestamp yields null.
        if (!metadata.TryGetValue("market", out var market) || !Equals(market, transfer.Market)
            || ScanReader.Number(content, "timestamp") != transfer.Timestamp) return null;
        // Of the first five names, auctionHouse is the only optional one.
        if (!new[] { "realm", "faction", "region" }.All(metadata.ContainsKey)) return null;
        // The stored timestamp is the transfer's numeric value, which the check above has proven
        // equal to the scan's.
        metadata["timestamp"] = transfer.Timestamp;

        var addonVersion = ScanReader.Field(content, "addonVersion");
        if (addonVersion.Length > 64) return null;
        if (addonVersion.Length > 0) metadata["addonVersion"] = addonVersion;
        // auctionMapID is added only for scans whose evidenceVersion is 1.
        if (ScanReader.Number(content, "evidenceVersion") == 1) metadata["auctionMapID"] = ScanReader.Number(content, "auctionMapID");

        var identityNames = new[] { "gameFlavor", "identitySource", "identityRegion", "rulePvP", "ruleRP", "ruleHardcore", "identitySide", "identityAuctionMethod", "identityPreset", "identityClientVersion" };
        var identity = new Dictionary<string, object?>();
        foreach (var name in identityNames)
        {
            var value = ScanReader.Field(content, name);
            if (value.Length > 80) return null;
            if (value.Length > 0) identity[name] = value;
        }
        // The identity object is attached only when at least one identity field is non-empty or
        // identityVersion is positive. Inside this block identityVersion and regionID are always
        // set, even when zero.
        if (identity.Count > 0 || ScanReader.Number(content, "identityVersion") > 0)
        {
            identity["identityVersion"] = ScanReader.Number(content, "identityVersion");
            identity["regionID"] = ScanReader.Number(content, "regionID");
            metadata["identity"] = identity;
        }
        return metadata;
    }

    /// <summary>
    /// Returns false and leaves the transfer untouched for any action other than skip. Returns true
    /// only after marking the transfer skipped.
    /// </summary>
    internal static bool ApplySkip(JsonElement body, Transfer transfer)
    {
        if (body.ValueKind != JsonValueKind.Object) throw new InvalidDataException("网站确认格式无效");
        if (Text(body, "action") != "skip") return false;
        // A skip is scoped to one market and observation time; never interpret it as permission for any other payload.
        if (Text(body, "source_market") != transfer.Market || Number(body, "source_timestamp") != transfer.Timestamp || Number(body, "snapshot_id") <= 0)
            throw new InvalidDataException("网站跳过确认与本次扫描不匹配");
        // Number yields -1 for a missing or non-integer field, so an absent timestamp or
        // age_seconds fails the range check below.
        var observed = Number(body, "timestamp");
        var age = Number(body, "age_seconds");
        // 253402300799 is the largest second count DateTimeOffset.FromUnixTimeSeconds accepts, so
        // formatting an accepted value cannot throw.
        if (observed <= 0 || observed > 253402300799 || age < 0) throw new InvalidDataException("网站扫描时间无效");
        // Both reasons must prove that this market is already represented by fresh or newer committed public evidence.
        var reason = Text(body, "reason");
        string detail;
        // A fresh book needs age_seconds of at most 300, so the fixture's 20 passes. A superseded
        // book instead needs the site's scan time at or after this transfer's timestamp.
        if (reason == "fresh_public_book" && age <= 300) detail = "网站已有该市场5分钟内的扫描数据，无需上传";
        else if (reason == "superseded_public_book" && observed >= transfer.Timestamp) detail = "网站已有该市场同一时间或更新的扫描，本次旧订单簿无需上传";
        else throw new InvalidDataException("网站跳过依据无效");
        transfer.Detail = detail + " · 网站扫描时间：" + DateTimeOffset.FromUnixTimeSeconds(observed).LocalDateTime.ToString("MM-dd HH:mm:ss");
        // Clearing QueueId and RetryAt and stamping both completion times leaves nothing scheduled
        // for this transfer.
        transfer.Status = "已跳过"; transfer.QueueId = ""; transfer.RetryAt = 0;
        transfer.CompletedAt = transfer.ProcessedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return true;
    }

    /// <summary>
    /// Returns null unless the property exists and is a JSON string, so a missing or wrongly typed
    /// field never equals an expected value.
    /// </summary>
    static string? Text(JsonElement body, string name)
        => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Returns -1 unless the property is a JSON number that fits in a long.
    /// </summary>
    static long Number(JsonElement body, string name)
        => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : -1;
}

/// <summary>Fixture tests for stateless preflight failure modes and pending-file persistence.</summary>
static class UploadPreflightTests
{
    // Serves only the preflight/contribution endpoints needed to exercise the user-visible failure branches.
    internal static void Run(Action<bool, string> check)
    {
        // Points LocalStore.Root at a unique temp directory so persisted state is isolated. The
        // finally block restores the old root and deletes the tree.
        var oldRoot = LocalStore.Root; var root = Path.Combine(Path.GetTempPath(), "meltato-freshness-" + Guid.NewGuid().ToString("N")); LocalStore.Root = root; Directory.CreateDirectory(LocalStore.Queue);
        try
        {
            foreach (var mode in new[] { "skip", "wait", "busy", "503", "upload", "unsupported", "network", "wrong-market", "wrong-time", "queued-skip", "malformed", "queued" })
            {
                // The timestamp is 20 seconds old, consistent with the fixture skip reply's
                // age_seconds of 20.
                var transfer = new Transfer { Id = Guid.NewGuid().ToString("N"), Market = "CAMWOW CN5 Realm 1 PvP|Horde|cn", Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 20, Count = 1 };
                // A pending listing marker verifies that unknown outcomes preserve user data instead of silently discarding it.
                var payload = "DB={scans={{[\"market\"]=\"" + transfer.Market + "\",[\"realm\"]=\"CAMWOW CN5 Realm 1 PvP\",[\"faction\"]=\"Horde\",[\"region\"]=\"cn\",[\"timestamp\"]=" + transfer.Timestamp + ",[\"data\"]=\"2589:20:100:0:3\",[\"listingCount\"]=1,[\"full\"]=true}}}";
                File.WriteAllText(transfer.PayloadFile, payload);
                var preferences = new Preferences { Consent = true, Credential = LocalStore.Protect("test-only"), Transfers = new() { transfer } };
                using var server = new Server(mode, transfer);
                using var engine = new SyncEngine(preferences, server);
                engine.Tick(false).GetAwaiter().GetResult();
                // Every mode must make exactly one preflight call whose body carries no listing
                // data.
                check(server.Checks == 1 && server.SmallMetadata, mode + ": checks only small metadata before transmitting a book");
                // Modes that fall back (unsupported, network, malformed, wrong-market, wrong-time)
                // still expect one reference update, because the fallback upload succeeds.
                check(preferences.ReferenceUpdates.Count == (mode is "wait" or "busy" or "503" or "queued" ? 0 : 1), mode + ": reference update is queued only after confirmed upload or validated skip");
                if (mode is "skip" or "queued-skip")
                {
                    check(transfer.Status == "已跳过" && !transfer.Pending && !File.Exists(transfer.PayloadFile), mode + ": committed public evidence ends redundant work");
                    // queued-skip reaches its skip through the upload reply, so it counts one
                    // upload, while plain skip counts none.
                    check(server.Uploads == (mode == "skip" ? 0 : 1), mode + ": no unnecessary upload");
                    check(LocalStore.Load().Transfers.Single().Status == "已跳过", mode + ": skip receipt survives restart");
                }
                else if (mode is "wait" or "busy" or "503")
                {
                    // Wait, 429 and 503 replies must keep the payload file byte-for-byte and leave
                    // the transfer pending.
                    check(server.Uploads == 0 && transfer.Pending && File.ReadAllText(transfer.PayloadFile) == payload, "pending peer never discards local scan");
                    check(LocalStore.Load().Transfers.Single().Pending && transfer.RetryAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "waiting peer state survives restart with bounded retry");
                }
                else if (mode == "queued") check(transfer.Status == "等待入库" && transfer.Pending && preferences.ReferenceUpdates.Count == 0, "queued acknowledgement does not download before commit");
                else
                {
                    check(server.Uploads == 1 && transfer.Status == "上传成功", mode + ": failed or unmatched optional check falls back without losing scan");
                    if (mode == "upload") check(server.ReservationUsed, "upload carries reservation and new acknowledgement protocol");
                }
            }
        }
        finally { LocalStore.Root = oldRoot; InstallFiles.DeleteTree(root); }
    }

    /// <summary>
    /// A fake handler whose counters and flags record what the engine sent, for the assertions
    /// above.
    /// </summary>
    sealed class Server(string mode, Transfer transfer) : HttpMessageHandler
    {
        internal int Checks, Uploads; internal bool SmallMetadata, ReservationUsed;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var path = request.RequestUri!.AbsolutePath;
            if (path == "/api/contributions/receipts") return Reply("{\"receipts\":[]}");
            if (path == "/api/addon-market-prices") return Reply("{\"version\":1,\"generated_at\":1792100000,\"markets\":{}}");
            if (path == "/api/contributions/preflight")
            {
                Checks++;
                var text = await request.Content!.ReadAsStringAsync(token);
                // Marks the preflight body as small only when it is under 4096 characters and
                // contains neither the listing string nor a data key.
                SmallMetadata = text.Length < 4096 && !text.Contains("2589:20") && !text.Contains("\"data\"");
                if (mode == "network") throw new HttpRequestException("optional check unavailable");
                if (mode == "unsupported") return Reply("{}", HttpStatusCode.NotFound);
                if (mode == "busy") return Reply("{}", (HttpStatusCode)429);
                if (mode == "503") return Reply("{}", HttpStatusCode.ServiceUnavailable);
                if (mode == "malformed") return Reply("{broken");
                if (mode == "wait") return Reply("{\"action\":\"wait\",\"retry_after\":15}");
                // wrong-market and wrong-time reuse the skip reply with another market or a
                // timestamp one second later, which ApplySkip rejects.
                if (mode is "skip" or "wrong-market" or "wrong-time") return Skip();
                // The remaining modes (upload, queued, queued-skip) get an upload action carrying
                // a 48-character reservation.
                return Reply(JsonSerializer.Serialize(new { action = "upload", reservation = new string('a', 48) }));
            }
            if (path == "/api/contributions/scans")
            {
                Uploads++;
                // GetValues throws when the protocol header is absent, so an upload without it
                // fails the request rather than only clearing the flag.
                ReservationUsed = request.Headers.GetValues("X-MeltaTo-Upload-Protocol").Single() == "fresh-v2"
                    && request.Headers.TryGetValues("X-MeltaTo-Upload-Reservation", out var reservations)
                    && reservations.Single() == new string('a', 48);
                // queued answers 202 with a queue id, which the test expects to leave the transfer
                // waiting without a reference download.
                if (mode == "queued") return Reply(JsonSerializer.Serialize(new { queue_id = new string('a', 64), status = "queued" }), HttpStatusCode.Accepted);
                return mode == "queued-skip" ? Skip() : Reply("{\"inserted\":true}");
            }
            // Any other endpoint throws, so an unexpected request surfaces as a failure.
            throw new InvalidOperationException("Unexpected test path " + path);
        }
        /// <summary>
        /// With matching market and time, age_seconds 20 and reason fresh_public_book pass
        /// ApplySkip's 300-second rule.
        /// </summary>
        HttpResponseMessage Skip() => Reply(JsonSerializer.Serialize(new { action = "skip", quality_sufficient = true, can_update_reference = false, reason = "fresh_public_book", snapshot_id = 123, source_market = mode == "wrong-market" ? "other" : transfer.Market, source_timestamp = transfer.Timestamp + (mode == "wrong-time" ? 1 : 0), timestamp = transfer.Timestamp, age_seconds = 20 }));
        static HttpResponseMessage Reply(string text, HttpStatusCode code = HttpStatusCode.OK) => new(code) { Content = new StringContent(text) };
    }
}
