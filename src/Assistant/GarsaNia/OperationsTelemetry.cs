/*
 * Turns the transfer list into rotating batches of at most 20 scan timing records and posts them,
 * along with one-time client events, to an ops endpoint using a bearer credential. Schedule is the
 * entry point. It throttles to one send per 30 seconds and uses the busy flag to stop overlapping
 * sends. It then unprotects the stored credentials, builds a batch by advancing the shared
 * scanCursor and hands the network work to a background task. SendBatch posts the scans first,
 * then each event, and records an event's key in the shared sent dictionary only when its post
 * succeeds.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace GarsaNia;

internal static class OperationsTelemetry
{
    /// <summary>
    /// The lower-case, underscored property names become the JSON names, so each scan object
    /// carries exactly these seven fields.
    /// </summary>
    internal sealed record ScanStage(string id, string market, long discovered, long client_now, long upload_started, long received, string state);

    internal static ScanStage[] BuildScanBatch(IEnumerable<Transfer> transfers, long now, ref int cursor)
    {
        // Only transfers with a nonzero DiscoveredAt qualify, and only if they are still pending
        // or completed less than 900 seconds before now; ordering by discovery time keeps the
        // cursor positions stable between calls.
        var eligible = transfers.Where(t => t.DiscoveredAt > 0 && (t.Pending || now - t.CompletedAt < 900)).OrderBy(t => t.DiscoveredAt).ToArray();
        // The cursor wraps to the start once it reaches the end, so with 45 eligible transfers
        // successive calls return 20, 20 and 5, and then begin again at the first.
        if (cursor >= eligible.Length) cursor = 0;
        // Statuses map to wire states. A needs-handling status becomes review only when its Detail
        // contains the given phrase and failed otherwise, and any unlisted status becomes pending.
        var batch = eligible.Skip(cursor).Take(20)
            .Select(t => new ScanStage(t.Id, t.Market, t.DiscoveredAt, now, t.UploadStartedAt, t.ServerReceivedAt,
                t.Status is "上传成功" or "已收录" ? "accepted"
                : t.Status == "已跳过" ? "skipped"
                : t.Status == "需要处理" && t.Detail.Contains("等待平台核实", StringComparison.Ordinal) ? "review"
                : t.Status == "需要处理" ? "failed"
                : t.Status == "等待入库" ? "processing"
                : t.Status == "等待重试" ? "retry"
                : "pending")).ToArray();
        // Advancing by the count actually returned leaves the cursor at the end after a short
        // batch, so the next call wraps.
        cursor += batch.Length;
        return batch;
    }

    /// <summary>
    /// Transport errors and timeouts become false, as do non-success statuses, so callers get one
    /// flag; other exception types still propagate.
    /// </summary>
    private static async Task<bool> Post(HttpClient client, string path, object payload, string credential)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://www.ops-service.example/ops/" + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
            request.Content = JsonContent.Create(payload);
            using var response = await client.SendAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    internal static async Task SendBatch(HttpClient client, ScanStage[] scans, string credential, string accountToken, string accountId, bool installed, bool pluginDetected, DateTimeOffset now)
    {
        // The scan result is ignored, so a failed scan post never blocks the events below, and the
        // same scans come round again when the cursor wraps.
        if (scans.Length > 0) await Post(client, "scan-stages", new { scans }, credential);
        // Disabled events become empty strings and are skipped.
        foreach (var kind in new[] { "first_start", installed ? "install_complete" : "", pluginDetected ? "plugin_detected" : "" })
        {
            if (kind.Length == 0) continue;
            var day = now.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd");
            // The key joins kind, version and account, and adds the UTC+8 calendar day only for
            // plugin_detected, so that event can be sent once per day while the others are sent
            // once per version and account.
            var key = kind + ":" + SoftwareUpdate.VersionNumber + ":" + accountId + ":" + (kind == "plugin_detected" ? day : "");
            if (sent.ContainsKey(key)) continue;
            // The key is stored only on success, so a rejected or failed post is tried again on
            // the next run.
            if (await Post(client, "client", new { kind, version = SoftwareUpdate.VersionNumber, account_token = accountToken }, credential))
                sent[key] = true;
        }
    }

    internal static bool HasObservedInstall(string root)
    {
        try
        {
            var marker = Path.Combine(root, "install", "meltato-install.txt");
            // Take(4) compared with three expected lines means a fourth line also makes the check
            // fail.
            return File.Exists(marker) && new FileInfo(marker).Length <= 1024 && File.ReadLines(marker).Take(4).SequenceEqual([
                "GarsaNia.Assistant.Install.v2", "ValsaVio.exe", "InstallObserved.v1"]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Static, so deduplication lasts only for the process lifetime.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> sent = new();
    /// <summary>
    /// busy is 1 while a send is in flight; scanCursor carries the batch rotation between calls.
    /// </summary>
    private static int busy, scanCursor;
    private static DateTime nextSendAt;

    internal static void Schedule(Preferences settings)
    {
        // CompareExchange claims busy atomically, and every early return after this point must
        // release it.
        if (settings.Credential.Length == 0 || DateTime.UtcNow < nextSendAt || Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
        string credential, accountToken, accountId;
        bool installed, pluginDetected;
        try
        {
            credential = LocalStore.Unprotect(settings.Credential);
            accountToken = settings.LocalAccountToken.Length > 0 ? LocalStore.Unprotect(settings.LocalAccountToken) : "";
            accountId = settings.LocalAccountId;
            pluginDetected = settings.GameFolders.Any(Games.WasPluginVerified);
            installed = HasObservedInstall(LocalStore.InstallRoot);
        }
        catch
        {
            Interlocked.Exchange(ref busy, 0);
            return;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        ScanStage[] scans;
        try { scans = BuildScanBatch(settings.Transfers, now, ref scanCursor); }
        catch { Interlocked.Exchange(ref busy, 0); return; }
        // The throttle is set before sending, so even a failing send waits 30 seconds before the
        // next attempt.
        nextSendAt = DateTime.UtcNow.AddSeconds(30);
        _ = Task.Run(async () =>
        {
            try
            {
                // Redirects are disabled and requests time out after 3 seconds; a timeout surfaces
                // as OperationCanceledException, which Post turns into false.
                using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(3) };
                await SendBatch(client, scans, credential, accountToken, accountId, installed, pluginDetected, DateTimeOffset.FromUnixTimeSeconds(now));
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { }
            finally { Interlocked.Exchange(ref busy, 0); }
        });
    }
}
