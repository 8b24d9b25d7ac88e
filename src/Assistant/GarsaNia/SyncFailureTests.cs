/*
 * Drives the upload synchronizer against scripted HTTP handlers and checks three things. Each
 * transport or response fault must leave an unsent scan queued, with its payload and a future
 * retry time, and a later matching receipt must reconcile it without a second upload. A queued
 * acknowledgement is then polled to completion without resending the payload. Last, a settings
 * save blocked by an exclusive file lock must report failure and keep the earlier settings file.
 * LocalStore.Root points at a fresh temporary tree for the whole run and is restored, and the tree
 * deleted, in the finally block.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace GarsaNia;

internal static class SyncFailureTests {
    internal static void Run(Action<bool, string> check) {
        var previousRoot = LocalStore.Root;
        // A new GUID per run keeps files left by other runs out of these checks.
        var root = Path.Combine(Path.GetTempPath(), "meltato-upload-fault-" + Guid.NewGuid().ToString("N"));
        // Root is redirected before any save, so the settings written by Save land in the
        // temporary tree (settingsPath below reads them from there).
        LocalStore.Root = root;
        // File.WriteAllText does not create missing directories, so the store's queue directory
        // exists before any payload is written.
        Directory.CreateDirectory(LocalStore.Queue);
        try {
            // Each name selects one FaultServer behaviour: a thrown request exception, a body that
            // never arrives, truncated JSON, an empty object, a wrongly typed field, a 70 KiB
            // body, and a 503 status.
            foreach (var fault in new[] { "disconnect", "stall", "json", "missing", "type", "oversized", "503" }) {
                // A fresh Id per fault means the receipt phase below can match only this transfer.
                var item = new Transfer { Id = Guid.NewGuid().ToString("N"), Market = "fault-market", Timestamp = 100, Count = 1 };
                File.WriteAllText(item.PayloadFile, "pending-public-scan");
                var settings = new Preferences { Consent = true, Credential = LocalStore.Protect("test-only"),
                    Transfers = new() { item } };
                // Saving first lets the later Load show that the state on disk, not only in
                // memory, keeps the unsent transfer.
                LocalStore.Save(settings);
                using (var server = new FaultServer(fault, item))
                using (var sync = new SyncEngine(settings, server, null, null)) {
                    // The 150 ms upload deadline ends the stall case quickly. The 8 s wait on
                    // Tick's task then shows the attempt finishes rather than hanging on the
                    // stalled body.
                    sync.UploadTimeout = TimeSpan.FromMilliseconds(150);
                    var attempt = sync.Tick();
                    check(attempt.Wait(TimeSpan.FromSeconds(8)), fault + ": complete attempt has a deadline");
                    // RetryAt strictly after the current time shows that a backoff was scheduled,
                    // not an immediate retry.
                    check(item.Status == "等待重试" && item.Pending && item.RetryAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        fault + ": retry state and backoff retained");
                    // LocalStore.Load stands in for a restart: the transfer must still be pending
                    // on disk and its payload file unchanged.
                    check(File.ReadAllText(item.PayloadFile) == "pending-public-scan" && LocalStore.Load().Transfers.Single().Pending,
                        fault + ": restart preserves unsent scan");
                }
                // The second phase builds a new engine from the reloaded settings. The server
                // reports a receipt whose id, timestamp, count and market all equal the
                // transfer's.
                using (var server = new FaultServer("receipt", item))
                using (var sync = new SyncEngine(LocalStore.Load(), server, null, null)) {
                    sync.Tick().GetAwaiter().GetResult();
                    // FaultServer increments Uploads on every request outside the receipts and
                    // prices paths, so zero proves the transfer was settled from receipts alone.
                    check(sync.Settings.Transfers.Single().Status == "已收录" && server.Uploads == 0,
                        fault + ": matching receipt reconciles without duplicate upload");
                }
            }
            // The Detail text contains the substring QueueServer looks for. That lets the server
            // see whether stale text was cleared before the upload request went out.
            var queued = new Transfer { Id = Guid.NewGuid().ToString("N"), Market = "queue-market",
                Timestamp = 100, Count = 1, Detail = "上传服务繁忙 · 旧说明" };
            File.WriteAllText(queued.PayloadFile, "durable-scan");
            var queuedSettings = new Preferences { Consent = true, Credential = LocalStore.Protect("test-only"),
                Transfers = new() { queued } };
            using (var server = new QueueServer(queued))
            using (var sync = new SyncEngine(queuedSettings, server, null, null)) {
                sync.Tick().GetAwaiter().GetResult();
                // QueueServer answers with a queue_id of 64 'a' characters, which is where the
                // length of 64 comes from.
                check(queued.Status == "等待入库" && queued.QueueId.Length == 64 && queued.Pending, "queued acknowledgement retains local scan");
                check(server.FreshDetail, "retry clears stale busy explanation before request");
                check(LocalStore.Load().Transfers.Single().QueueId == queued.QueueId, "queue identity survives synchronizer restart");
                // Clearing RetryAt makes the queued transfer due at once, so the second Tick acts
                // on it.
                queued.RetryAt = 0;
                sync.Tick().GetAwaiter().GetResult();
                // Uploads stays at 1 from the first Tick and Polls becomes 1 from this one.
                // QueueServer throws if the poll carries a body.
                check(server.Uploads == 1 && server.Polls == 1, "queued scan polls without resending payload");
                check(queued.Status == "上传成功" && !queued.Pending, "only final committed receipt completes transfer");
            }
            var settingsPath = Path.Combine(root, "settings.json");
            var before = File.ReadAllText(settingsPath);
            // FileShare.None holds the file exclusively while the stream is open, so Save cannot
            // write or replace settings.json.
            using (new FileStream(settingsPath, FileMode.Open, FileAccess.Read, FileShare.None)) {
                var rejected = false;
                try { LocalStore.Save(new Preferences { DeviceId = "must-not-commit" }); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { rejected = true; }
                check(rejected, "settings commit failure is reported");
            }
            // Once the lock is released, the file must still match the snapshot taken before the
            // failed save.
            check(File.ReadAllText(settingsPath) == before, "failed settings commit keeps previous complete settings");
        } finally {
            LocalStore.Root = previousRoot;
            InstallFiles.DeleteTree(root);
        }
    }

    /// <summary>
    /// Simulates a server that accepts uploads for later processing. Receipts and prices come back
    /// empty, the queue poll path answers inserted, and any other path is counted as an upload and
    /// answered 202 with a queue id. Run reads the counters afterwards.
    /// </summary>
    private sealed class QueueServer(Transfer transfer) : HttpMessageHandler {
        internal int Uploads;
        internal int Polls;
        internal bool FreshDetail;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
            var path = request.RequestUri!.AbsolutePath;
            string body;
            var code = HttpStatusCode.OK;
            if (path == "/api/contributions/receipts") body = "{\"receipts\":[]}";
            else if (path == "/api/addon-market-prices") body = "{\"version\":1,\"generated_at\":1792100000,\"markets\":{}}";
            else if (path.StartsWith("/api/contributions/queue/")) {
                Polls++;
                // Throwing on a request body makes a synchronizer that resends the scan during a
                // poll fail visibly.
                if (request.Content != null) throw new Exception("poll must not resend scan");
                body = "{\"inserted\":true}";
            } else {
                Uploads++;
                // Records the transfer's status and detail as they stand when the upload request
                // is sent.
                FreshDetail = transfer.Status == "上传中" && !transfer.Detail.Contains("繁忙");
                code = HttpStatusCode.Accepted;
                body = JsonSerializer.Serialize(new { accepted = true, queue_id = new string('a', 64) });
            }
            return Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body) });
        }
    }

    /// <summary>
    /// Only the "receipt" fault makes the receipts endpoint return a receipt that matches the
    /// transfer. Every non-receipt, non-price request is counted as an upload and then fails as the
    /// fault name dictates. The default body serves "503", which also gets ServiceUnavailable.
    /// </summary>
    private sealed class FaultServer(string fault, Transfer transfer) : HttpMessageHandler {
        internal int Uploads;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
            var path = request.RequestUri!.AbsolutePath;
            if (path == "/api/contributions/receipts") {
                var body = fault == "receipt"
                    ? JsonSerializer.Serialize(new { receipts = new[] {
                        new { transfer_id = transfer.Id, timestamp = transfer.Timestamp, count = transfer.Count, market = transfer.Market } } })
                    : "{\"receipts\":[]}";
                return Reply(body);
            }
            if (path == "/api/addon-market-prices") return Reply("{\"version\":1,\"generated_at\":1792100000,\"markets\":{}}");
            Uploads++;
            // The exception is thrown after the counter is incremented, so the request counts as
            // sent even though no response comes back.
            if (fault == "disconnect") throw new HttpRequestException("connection lost after acceptance");
            // The 200 headers arrive at once, but reading the body blocks until the token is
            // cancelled.
            if (fault == "stall") return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new StalledBody()) });
            var payload = fault switch { "json" => "{truncated", "missing" => "{}", "type" => "{\"inserted\":\"yes\"}",
                "oversized" => new string('x', 70 * 1024), _ => "{\"detail\":\"temporarily unavailable\"}" };
            return Reply(payload, fault == "503" ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.OK);
        }
        private static Task<HttpResponseMessage> Reply(string body, HttpStatusCode code = HttpStatusCode.OK) =>
            Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body) });
    }

    /// <summary>
    /// A read-only stream whose only working read is asynchronous and completes only through
    /// cancellation. Task.Delay(Timeout.Infinite, token) then throws OperationCanceledException, so
    /// the return after it is never reached.
    /// </summary>
    private sealed class StalledBody : Stream {
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => 0; set => throw new NotSupportedException(); }
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) {
            await Task.Delay(Timeout.Infinite, token);
            return 0;
        }
        /// <summary>
        /// The synchronous read path throws, so only the async path can be used.
        /// </summary>
        public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
        public override void Flush() {}
        public override long Seek(long o, SeekOrigin r) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }
}
