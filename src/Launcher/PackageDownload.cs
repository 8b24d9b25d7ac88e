/*
 * Downloads a package to a partial file with resume, bounded retries and SHA-256 checking, and
 * formats the progress text that OperationProgress also uses. Each Fetch attempt inspects the
 * partial file's length and requests the rest with a Range header. It checks status, encoding and
 * Content-Range against the expected size, then streams to disk while reporting smoothed speed.
 * Finally it hashes the file through OperationProgress.Digest. Timed wraps every network await in
 * an idle timeout that cancels the shared request token, and CleanRuntimeCache prunes leftover
 * runtime part files.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
internal static class PackageDownload
{
    /// <summary>
    /// Per-user folder under LocalApplicationData.
    /// </summary>
    internal static readonly string RuntimeCache = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaNia", "RuntimeDownloads");
    /// <summary>
    /// Without keep, a matching file survives if it is at most 128 MiB (134217728 bytes) and was
    /// written within 7 days. With keep, only the file InstallFiles.Same matches to keep gets that
    /// chance, and all others are deleted.
    /// </summary>
    internal static void CleanRuntimeCache(string folder, string? keep = null)
    {
        InstallFiles.NoLinks(folder);
        if (!Directory.Exists(folder)) return;
        foreach (var item in Directory.GetFiles(folder, "runtime-*.part"))
        {
            // The wildcard match is rechecked strictly: exactly 64 lowercase hex characters, so
            // uppercase names are skipped.
            if (!Regex.IsMatch(Path.GetFileName(item), @"^runtime-[a-f0-9]{64}\.part$")) continue;
            InstallFiles.NoLinks(item);
            if (keep == null || InstallFiles.Same(item, keep))
            {
                if (new FileInfo(item).Length <= 134217728L && File.GetLastWriteTimeUtc(item) >= DateTime.UtcNow.AddDays(-7)) continue;
            }
            // A file in use is left for a later run.
            try { File.Delete(item); } catch (IOException) { }
        }
    }
    /// <summary>
    /// Derives from IOException, so it is caught first in Fetch and rethrown without a retry.
    /// </summary>
    private sealed class PermanentDownloadException : IOException { internal PermanentDownloadException(string text) : base(text) { } }
    /// <summary>
    /// Sizes use 1048576-byte MB. Speeds below 1 B/s, NaN or infinity show a measuring notice. For
    /// example, 4 MB of 10 MB at 2 MB/s leaves 3 seconds, and 90 seconds rounds up to 2 minutes.
    /// </summary>
    internal static string Progress(string label, long count, long total, double speed)
    {
        var current = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0} / {1:0.0} MB", count / 1048576.0, total / 1048576.0);
        if (speed < 1 || double.IsNaN(speed) || double.IsInfinity(speed)) return label + "：" + current + " · 正在测速…";
        var rate = speed >= 1048576 ? string.Format("{0:0.0} MB/s", speed / 1048576.0) : string.Format("{0:0} KB/s", speed / 1024.0);
        var seconds = Math.Max(0.0, Math.Ceiling((total - count) / speed));
        var remaining = seconds < 60 ? seconds + " 秒" : seconds < 3600 ? Math.Ceiling(seconds / 60.0) + " 分钟" : Math.Ceiling(seconds / 3600.0) + " 小时";
        return label + "：" + current + " · " + rate + " · 剩余约 " + remaining;
    }
    /// <summary>
    /// On timeout (milliseconds), cancelling request aborts the HTTP operation. A continuation
    /// observes a later fault or disposes a late result such as a response or stream, and
    /// TimeoutException is thrown. On success the delay is cancelled so its timer does not linger.
    /// </summary>
    private static async Task<T> Timed<T>(Task<T> task, int timeout, CancellationTokenSource request)
    {
        using var delay = CancellationTokenSource.CreateLinkedTokenSource(request.Token);
        if (await Task.WhenAny(task, Task.Delay(timeout, delay.Token)) != task) { request.Cancel(); _ = task.ContinueWith(t => { if (t.IsFaulted) _ = t.Exception; else if (t.Status == TaskStatus.RanToCompletion) (t.Result as IDisposable)?.Dispose(); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default); throw new TimeoutException("下载连接超时"); }
        delay.Cancel();
        return await task;
    }
    internal static async Task Fetch(HttpClient client, Uri url, string partial, long size, string hash, Action<string> status, string label, int attempts = 6, int timeout = 30000, int retryDelay = 2000, CancellationToken cancellation = default)
    {
        status = OperationProgress.OnContext(status);
        // Sizes from 1 byte to 250 MiB are accepted, and the hash must be 64 hex characters.
        if (size < 1 || size > 262144000L || hash == null || !Regex.IsMatch(hash, @"\A[a-fA-F0-9]{64}\z")) throw new IOException("下载校验信息无效");
        InstallFiles.NoLinks(partial);
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Backoff is retryDelay × 2^min(attempt,4), capped at 30 s. With 2000 ms this gives 2,
            // 4, 8, 16, 30, 30 s.
            var wait = retryDelay * (1 << Math.Min(attempt, 4));
            wait = Math.Min(wait, 30000);
            try
            {
                // An existing partial file sets the resume offset. If its length equals size, only
                // the hash is checked; a match finishes without any network call. A mismatch or an
                // oversized file restarts from zero.
                var offset = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
                if (offset == size)
                {
                    status("正在校验已下载文件…");
                    if (string.Equals(await Task.Run(() => OperationProgress.Digest(partial, OperationProgress.OnContext(status), "校验下载文件", cancellation)), hash, StringComparison.OrdinalIgnoreCase)) { cancellation.ThrowIfCancellationRequested(); break; }
                    File.Delete(partial); offset = 0;
                }
                else if (offset > size) { File.Delete(partial); offset = 0; }
                status((offset > 0 ? "继续下载" : "连接下载服务器") + " · " + Progress(label, offset, size, 0));
                using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                using var request = new HttpRequestMessage(HttpMethod.Get, url) { };
                // Identity encoding keeps byte counts and Range offsets in raw file bytes; an
                // encoded reply is refused below.
                request.Headers.AcceptEncoding.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("identity"));
                if (offset > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
                using var response = await Timed(client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, requestTimeout.Token), timeout, requestTimeout);
                var code = (int)response.StatusCode;
                // The server rejected the range, so the partial file is dropped and the next
                // attempt starts over.
                if (code == 416) { File.Delete(partial); throw new IOException("下载范围已变化，重新下载"); }
                // Retry-After can raise the wait up to 60 s, and past dates count as zero. For
                // example, Delta 90 s on attempt 0 turns 2000 ms into 60000 ms.
                if (code == 408 || code == 429 || code >= 500)
                {
                    if (response.Headers.RetryAfter != null)
                    {
                        var retry = response.Headers.RetryAfter.Delta ?? (response.Headers.RetryAfter.Date is DateTimeOffset date ? date - DateTimeOffset.UtcNow : TimeSpan.Zero);
                        wait = Math.Max(wait, (int)Math.Min(60000, Math.Max(0, retry.TotalMilliseconds)));
                    }
                    throw new IOException("服务器暂时繁忙（" + code + "）");
                }
                if (code != 200 && code != 206) throw new PermanentDownloadException("下载服务器返回 " + code + "，请稍后检查更新");
                if (response.Content.Headers.ContentEncoding.Count > 0) throw new PermanentDownloadException("下载内容编码异常，已停止安装");
                if (code == 206)
                {
                    var contentRange = response.Content.Headers.ContentRange;
                    // For size 1000 and offset 400, only "bytes 400-999/1000" passes, with
                    // Content-Length 600 if present.
                    if (contentRange == null || contentRange.Unit != "bytes" || contentRange.From != offset || contentRange.Length != size || contentRange.To == null || contentRange.To < offset || contentRange.To >= size) throw new PermanentDownloadException("服务器续传范围不匹配，已停止安装");
                    if (response.Content.Headers.ContentLength is long part && part != contentRange.To!.Value - contentRange.From!.Value + 1) throw new PermanentDownloadException("服务器续传长度不匹配");
                }
                else
                {
                    // A 200 means the server ignored the range, so the file is rewritten from the
                    // start; FileMode.Create truncates it.
                    offset = 0;
                    if (response.Content.Headers.ContentLength is long whole && whole != size) throw new PermanentDownloadException("服务器文件大小不匹配");
                }
                using var input = await Timed(response.Content.ReadAsStreamAsync(), timeout, requestTimeout);
                using (var output = new FileStream(partial, offset == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.None, 65536, true))
                {
                    output.Position = offset;
                    var buffer = new byte[65536];
                    long count = offset, lastCount = offset; double lastTime = 0, speed = 0;
                    var clock = Stopwatch.StartNew();
                    // Writing past the end the server declared is treated as permanent.
                    var expected = code == 206 ? response.Content.Headers.ContentRange!.To!.Value + 1 : size;
                    // Each read is timed separately, so the timeout limits idle time per chunk,
                    // not the total download.
                    for (int n; (n = await Timed(input.ReadAsync(buffer, 0, buffer.Length, requestTimeout.Token), timeout, requestTimeout)) > 0;)
                    {
                        if (count + n > expected) throw new PermanentDownloadException("下载文件超出声明大小，已停止安装");
                        await output.WriteAsync(buffer, 0, n);
                        count += n;
                        var now = clock.Elapsed.TotalSeconds;
                        // Progress is reported at most every 0.35 s or at completion. Speed is
                        // smoothed 0.6 old / 0.4 new: 1 MB/s then a 2 MB/s sample gives 1.4 MB/s.
                        if (now - lastTime >= 0.35 || count == size)
                        {
                            var current = (count - lastCount) / Math.Max(0.001, now - lastTime);
                            speed = speed == 0 ? current : speed * 0.6 + current * 0.4;
                            status(Progress(label, count, size, speed));
                            lastCount = count; lastTime = now;
                        }
                    }
                    await output.FlushAsync();
                    // A short body is retried, and the written bytes stay for resume.
                    if (count != size) throw new IOException("连接提前结束");
                }
                status("下载完成，正在校验文件…");
                if (!string.Equals(await Task.Run(() => OperationProgress.Digest(partial, OperationProgress.OnContext(status), "校验下载文件", cancellation)), hash, StringComparison.OrdinalIgnoreCase))
                {
                    // A bad hash discards the whole file before retrying.
                    File.Delete(partial); throw new IOException("下载校验未通过，重新下载");
                }
                // Cancellation that arrives during hashing still ends as cancellation rather than
                // success.
                cancellation.ThrowIfCancellationRequested();
                break;
            }
            catch (PermanentDownloadException) { throw; }
            catch (Exception exception)
            {
                // Caller cancellation beats any retry. Exception types outside the four transient
                // kinds propagate unchanged.
                cancellation.ThrowIfCancellationRequested();
                if (exception is not IOException and not HttpRequestException and not TaskCanceledException and not TimeoutException) throw;
                // The last attempt wraps the error but keeps the partial file for a later call.
                if (attempt + 1 >= attempts) throw new IOException("下载暂未完成，已保留进度；再次安装或检查更新可继续下载。", exception);
                // The count is out of attempts − 1 retries, for example "1 / 5" with the default
                // 6.
                status("下载中断，" + Math.Ceiling(wait / 1000.0) + " 秒后自动重试（" + (attempt + 1) + " / " + (attempts - 1) + "），保留已下载进度");
            }
            await Task.Delay(wait, cancellation);
        }
    }
}
internal sealed class OperationProgress
{
    /// <summary>
    /// Captures the SynchronizationContext current when wrapping. Calls from any other context are
    /// posted to it asynchronously, and calls with no captured context run directly. Inside
    /// Task.Run the rewrap captures no context, so it defers to the already wrapped callback.
    /// </summary>
    internal static Action<string> OnContext(Action<string> callback)
    {
        var ctx = SynchronizationContext.Current;
        return text =>
        {
            if (ctx != null && SynchronizationContext.Current != ctx) ctx.Post(_ => callback(text), null);
            else callback(text);
        };
    }
    private readonly Action<string> report;
    private readonly string label;
    private readonly long total;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly bool items;
    private long done;
    /// <summary>
    /// Negative means nothing is reported yet, so the first Advance always reports.
    /// </summary>
    private double last = -1;
    internal OperationProgress(string label, long total, Action<string> report, bool items = false)
    {
        this.label = label;
        this.total = total;
        this.report = report ?? (_ => { });
        this.items = items;
        Advance(0);
    }
    internal void Advance(long count)
    {
        done += count;
        var now = clock.Elapsed.TotalSeconds;
        // Reports are throttled to 0.15 s, except once done reaches total.
        if (last >= 0 && now - last < 0.15 && done < total) return;
        last = now;
        // A total of zero reports 100%.
        var percent = total > 0 ? Math.Min(100.0, 100.0 * done / total) : 100.0;
        // Average rate since construction, not a smoothed one.
        var speed = done / Math.Max(0.001, now);
        var text = items
            ? label + "：" + done + " / " + total + " 项 · " + speed.ToString("0.0") + " 项/秒"
            : PackageDownload.Progress(label, done, total, speed);
        report(text + " · " + percent.ToString("0") + "%");
    }
    internal void Copy(Stream source, Stream destination)
    {
        var buffer = new byte[65536];
        for (int n; (n = source.Read(buffer, 0, buffer.Length)) > 0;) { destination.Write(buffer, 0, n); Advance(n); }
    }
    internal string Hash(string path, CancellationToken cancellation = default)
    {
        using var sha = SHA256.Create();
        using var input = File.OpenRead(path);
        var buffer = new byte[65536];
        // Cancellation is checked before each block. The result is 64 lowercase hex characters,
        // which Fetch compares ignoring case.
        for (int n; (n = input.Read(buffer, 0, buffer.Length)) > 0;) { cancellation.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, n, buffer, 0); Advance(n); }
        cancellation.ThrowIfCancellationRequested();
        sha.TransformFinalBlock([], 0, 0);
        return BitConverter.ToString(sha.Hash!).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// The total comes from the file length at the moment the call starts.
    /// </summary>
    internal static string Digest(string path, Action<string> report, string label, CancellationToken cancellation = default) => new OperationProgress(label, new FileInfo(path).Length, report).Hash(path, cancellation);
}
