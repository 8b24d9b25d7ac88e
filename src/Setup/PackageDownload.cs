/*
 * Downloads one package into a partial file, resuming from the file's current length with HTTP
 * Range requests, and accepts it only when its digest matches the expected 64-hex-digit hash.
 * Fetch runs a retry loop with growing delays, wraps every network await in Timed so a stalled
 * step ends the attempt, and reports progress text built by Progress. CleanRuntimeCache separately
 * deletes stale or unwanted partial files from a cache folder.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;

internal static class PackageDownload
{
    /// <summary>
    /// Per-user folder under local application data.
    /// </summary>
    internal static readonly string RuntimeCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaNia", "RuntimeDownloads");
    /// <summary>
    /// With keep null, every matching file that is not expired survives; with keep given, only that
    /// file can survive, and only if it is not expired.
    /// </summary>
    internal static void CleanRuntimeCache(string folder, string keep = null)
    {
        InstallFiles.NoLinks(folder);
        if (!Directory.Exists(folder)) return;

        foreach (string item in Directory.GetFiles(folder, "runtime-*.part"))
        {
            // The glob alone would also match longer names, so the regex limits deletion to
            // exactly 64 lowercase hex digits; other files are left alone.
            if (!Regex.IsMatch(Path.GetFileName(item), @"^runtime-[a-f0-9]{64}\.part$")) continue;
            InstallFiles.NoLinks(item);
            // A file is expired when it is larger than 134217728 bytes (128 MiB) or was last
            // written more than seven days ago.
            bool expired = new FileInfo(item).Length > 134217728L || File.GetLastWriteTimeUtc(item) < DateTime.UtcNow.AddDays(-7);
            if ((keep == null || InstallFiles.Same(item, keep)) && !expired)
            {
                continue;
            }
            // Only IOException is swallowed, so a file held open by another process does not stop
            // the loop; other exceptions propagate.
            try { File.Delete(item); } catch (IOException) { }
        }
    }
    /// <summary>
    /// Fetch's first catch rethrows this type before the general IOException handler sees it, so
    /// these failures end the download without further retries.
    /// </summary>
    private sealed class PermanentDownloadException : IOException
    {
        internal PermanentDownloadException(string text) : base(text) { }
    }
    /// <summary>
    /// Example: count 52428800, total 104857600, speed 2097152 gives "50.0 / 100.0 MB", "2.0 MB/s"
    /// and ceil(52428800 / 2097152) = 25 seconds. A speed below 1 byte/s, NaN or infinity shows a
    /// measuring note instead, which is why Fetch passes 0 before data flows.
    /// </summary>
    internal static string Progress(string label, long count, long total, double speed)
    {
        string size = string.Format(CultureInfo.InvariantCulture, "{0:0.0} / {1:0.0} MB", count / 1048576.0, total / 1048576.0);
        if (speed < 1 || double.IsNaN(speed) || double.IsInfinity(speed)) return label + "：" + size + " · 正在测速…";
        string rate = speed >= 1048576 ? string.Format("{0:0.0} MB/s", speed / 1048576.0) : string.Format("{0:0} KB/s", speed / 1024.0);
        double seconds = Math.Max(0, Math.Ceiling((total - count) / speed));
        // Units round up: 90 seconds shows 2 minutes, 3600 seconds shows 1 hour.
        string eta = seconds < 60 ? seconds + " 秒" : seconds < 3600 ? Math.Ceiling(seconds / 60) + " 分钟" : Math.Ceiling(seconds / 3600) + " 小时";
        return label + "：" + size + " · " + rate + " · 剩余约 " + eta;
    }
    /// <summary>
    /// Races the task against a delay. The linked source stops the delay when the task wins or when
    /// request is cancelled. In that cancelled case the delay ends first, so a user cancellation
    /// also surfaces here as TimeoutException; Fetch checks its token before treating that as a
    /// timeout.
    /// </summary>
    private static async Task<T> Timed<T>(Task<T> task, int timeout, CancellationTokenSource request)
    {
        using (CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(request.Token))
        {
            Task done = await Task.WhenAny(task, Task.Delay(timeout, wait.Token));
            if (done != task)
            {
                request.Cancel();
                // On timeout the abandoned task may still finish later; this continuation reads
                // its exception so it counts as observed, and disposes a late response or stream
                // result so it does not leak.
                task.ContinueWith(t =>
                {
                    if (t.IsFaulted) { GC.KeepAlive(t.Exception); return; }
                    IDisposable disposable = t.Status == TaskStatus.RanToCompletion ? t.Result as IDisposable : null;
                    if (disposable != null) disposable.Dispose();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                throw new System.TimeoutException("下载连接超时");
            }
            wait.Cancel();
            // Awaiting the finished task rethrows its own exception unchanged.
            return await task;
        }
    }

    /// <summary>
    /// Accepts sizes from 1 to 262144000 bytes only. partial is both the resume state and the final
    /// output; on success the verified file is left there. attempts is the total number of tries,
    /// not retries.
    /// </summary>
    internal static async Task Fetch(HttpClient client, Uri url, string partial, long size, string hash, Action<string> status, string label, int attempts = 6, int timeout = 30000, int retryDelay = 2000, CancellationToken cancellation = default)
    {
        if (size < 1 || size > 262144000L || hash == null || !Regex.IsMatch(hash, @"\A[a-fA-F0-9]{64}\z"))
            throw new IOException("下载校验信息无效");
        status = OperationProgress.OnContext(status);
        string Checksum() { return OperationProgress.Digest(partial, OperationProgress.OnContext(status), "校验下载文件", cancellation); }
        InstallFiles.NoLinks(partial);

        Directory.CreateDirectory(Path.GetDirectoryName(partial));
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            // With retryDelay 2000: 2000, 4000, 8000, 16000, then 32000 capped to 30000 for every
            // later attempt.
            int delay = retryDelay * (1 << Math.Min(attempt, 4));
            if (delay > 30000) delay = 30000;
            try
            {
                long start = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                // A partial file already at full size is verified without any network request; a
                // mismatch, or a file longer than size, restarts from byte 0.
                if (start == size)
                {
                    status("正在校验已下载文件…");
                    string current = await Task.Run(Checksum);
                    if (string.Equals(current, hash, StringComparison.OrdinalIgnoreCase))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        return;
                    }
                    File.Delete(partial);
                    start = 0;
                }
                else if (start > size) { File.Delete(partial); start = 0; }

                status((start > 0 ? "继续下载" : "连接下载服务器") + " · " + Progress(label, start, size, 0));
                using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // Requesting identity encoding keeps body bytes equal to file bytes, so resume
                    // offsets stay valid; any Content-Encoding in the reply is rejected below.
                    message.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
                    if (start > 0) message.Headers.Range = new RangeHeaderValue(start, null);
                    using (HttpResponseMessage response = await Timed(client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, request.Token), timeout, request))
                    {
                        int code = (int)response.StatusCode;
                        // 416 throws a plain IOException after deleting the file, so the next
                        // attempt restarts from zero.
                        if (code == 416) { File.Delete(partial); throw new IOException("下载范围已变化，重新下载"); }
                        if (code == 408 || code == 429 || code >= 500)
                        {
                            RetryConditionHeaderValue retry = response.Headers.RetryAfter;
                            // Retry-After, as a delta or as a date, can only lengthen the delay,
                            // clamped to 0–60000 ms; the header is read only for the status codes
                            // tested above.
                            if (retry != null) delay = Math.Max(delay, (int)Math.Min(60000, Math.Max(0, (retry.Delta ?? (retry.Date.HasValue ? retry.Date.Value - DateTimeOffset.UtcNow : TimeSpan.Zero)).TotalMilliseconds)));
                            throw new IOException("服务器暂时繁忙（" + code + "）");
                        }
                        if (code != 200 && code != 206) throw new PermanentDownloadException("下载服务器返回 " + code + "，请稍后检查更新");
                        if (response.Content.Headers.ContentEncoding.Count > 0) throw new PermanentDownloadException("下载内容编码异常，已停止安装");
                        if (code == 206)
                        {
                            ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
                            // The 206 range must begin exactly at the resume offset, end inside
                            // the file, and declare the same total size; anything else is
                            // permanent.
                            if (range == null || range.Unit != "bytes" || range.From != start || range.Length != size || !range.To.HasValue || range.To.Value < start || range.To.Value >= size)
                                throw new PermanentDownloadException("服务器续传范围不匹配，已停止安装");
                            if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength != range.To - range.From + 1)
                                throw new PermanentDownloadException("服务器续传长度不匹配");
                        }
                        else
                        {
                            // A 200 means the server sent the whole file, so writing restarts at
                            // zero and FileMode.Create truncates the old bytes.
                            start = 0;
                            if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength != size)
                                throw new PermanentDownloadException("服务器文件大小不匹配");
                        }
                        using (Stream input = await Timed(response.Content.ReadAsStreamAsync(), timeout, request))
                        using (FileStream output = new FileStream(partial, start == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 65536, true))
                        {
                            output.Position = start;
                            byte[] buffer = new byte[65536];
                            long read = start;
                            long lastSample = start;
                            double lastSeconds = 0, smoothed = 0;
                            Stopwatch watch = Stopwatch.StartNew();
                            // For a 206 the body must end at the range end plus one; bytes beyond
                            // that end the download as a permanent failure.
                            long expectedEnd = code == 206 ? response.Content.Headers.ContentRange.To.Value + 1 : size;
                            int count;
                            while ((count = await Timed(input.ReadAsync(buffer, 0, buffer.Length, request.Token), timeout, request)) > 0)
                            {
                                if (read + count > expectedEnd) throw new PermanentDownloadException("下载文件超出声明大小，已停止安装");
                                await output.WriteAsync(buffer, 0, count);
                                read += count;
                                double seconds = watch.Elapsed.TotalSeconds;
                                // Progress is sampled at most every 0.35 s, plus once when read
                                // reaches size. Smoothing example: previous 1000 B/s and current
                                // 2000 B/s give 0.6·1000 + 0.4·2000 = 1400.
                                if (seconds - lastSeconds >= .35 || read == size)
                                {
                                    double current = (read - lastSample) / Math.Max(.001, seconds - lastSeconds);
                                    smoothed = smoothed == 0 ? current : smoothed * .6 + current * .4;
                                    status(Progress(label, read, size, smoothed));
                                    lastSample = read; lastSeconds = seconds;
                                }
                            }
                            await output.FlushAsync();
                            // A body that ends early is retryable, and the bytes already written
                            // stay on disk so the next attempt resumes from them.
                            if (read != size) throw new IOException("连接提前结束");
                        }
                    }
                }
                status("下载完成，正在校验文件…");
                // A hash mismatch deletes the file, so the retry downloads it again from byte 0.
                string actual = await Task.Run(Checksum);
                if (!string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(partial); throw new IOException("下载校验未通过，重新下载");
                }
                cancellation.ThrowIfCancellationRequested();
                return;
            }
            catch (PermanentDownloadException) { throw; }
            catch (Exception error)
            {
                // Checking the caller's token first turns a cancellation, including one that Timed
                // reported as a timeout, into OperationCanceledException instead of a retry.
                cancellation.ThrowIfCancellationRequested();
                if (!(error is IOException || error is HttpRequestException || error is TaskCanceledException || error is System.TimeoutException)) throw;
                // On the last attempt the error is wrapped, and any partial bytes not deleted
                // above remain for a later run.
                if (attempt + 1 >= attempts) throw new IOException("下载暂未完成，已保留进度；再次安装或检查更新可继续下载。", error);
                // The shown total, attempts − 1, is the number of retries, so with 6 attempts the
                // first retry reads 1 / 5.
                status("下载中断，" + Math.Ceiling(delay / 1000.0) + " 秒后自动重试（" + (attempt + 1) + " / " + (attempts - 1) + "），保留已下载进度");
                // Cancellation during the wait throws from here and ends Fetch.
                await Task.Delay(delay, cancellation);
            }
        }
    }

}
