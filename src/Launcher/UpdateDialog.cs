/*
 * Runs a dialog that checks for a newer release of the installed program, downloads and verifies
 * it, and hands the replacement over to the downloaded executable. The constructor validates six
 * command-line arguments. Unless in preview, it connects to the parent's named pipe when the form
 * is shown and then starts Check. Check fetches and validates a JSON release description, and the
 * action button then drives DownloadAndInstall, which reuses or fetches the package and calls
 * RunInstaller to stream progress over a second pipe. The working, installing, finished and
 * deferred flags are shared by the button and closing handlers to decide whether a click cancels,
 * retries or closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class UpdateDialog : Form
{
    /// <summary>
    /// JavaScriptSerializer fills these public fields by matching JSON member names, so renaming a
    /// field changes the expected JSON.
    /// </summary>
    internal sealed class Release
    {
        public string version;
        public string executable;
        public string sha256;
        public string channel;
        /// <summary>
        /// Expected package length in bytes; Parse accepts 1 through 250 MiB (262,144,000 bytes).
        /// </summary>
        public long size;
    }

    private readonly Label heading = new Label();
    private readonly Label status = new Label();
    private readonly Label note = new Label();
    private readonly Button action = new Button();
    private readonly Button cancel = new Button();
    private readonly Button details = new Button();
    private readonly TextBox detail = new TextBox();
    private readonly string target;
    private readonly string root;
    private readonly string channel;
    private readonly string current;
    private readonly string parentPipe;
    private readonly int parentPid;
    private Release release;
    private CancellationTokenSource cancellation;
    /// <summary>
    /// working blocks closing, installing additionally blocks cancellation, finished makes the
    /// action button close the form, and deferred stops DEFER being sent twice.
    /// </summary>
    private bool working, installing, finished, deferred;
    private readonly HttpMessageHandler downloadHandler;
    private NamedPipeClientStream parent;
    private StreamReader parentReader;
    private StreamWriter parentWriter;

    internal UpdateDialog(string[] args, bool preview = false, HttpMessageHandler downloadHandler = null)
    {
        this.downloadHandler = downloadHandler;
        // args[0] is not read here; args[1] is the executable path, args[2] the parent process id,
        // args[3] the channel, args[4] the current version and args[5] the parent pipe name.
        if (args.Length != 6 || !int.TryParse(args[2], out parentPid))
            throw new IOException("更新窗口参数无效");
        target = Path.GetFullPath(args[1]);
        root = InstallFiles.RootForExecutable(target);
        channel = args[3];
        current = args[4];
        parentPipe = args[5];
        // The target must be inside an installed root, the channel must be "lite" or "standalone",
        // and the pipe name must carry the expected prefix; otherwise no window is built.
        if (!InstallFiles.Installed(root) || !File.Exists(target) ||
            (channel != "lite" && channel != "standalone") ||
            !parentPipe.StartsWith("GarsaNia.UpdateHost."))
            throw new IOException("无法确认原安装目录");
        Text = "咕咕赚钱助手同步器 · 检查更新";
        Font = new Font("Microsoft YaHei UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(16, 18, 25);
        ForeColor = Color.FromArgb(236, 238, 246);
        ClientSize = new Size(650, 330);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        heading.SetBounds(24, 20, 602, 42);
        heading.Font = new Font(Font.FontFamily, 15f, FontStyle.Bold);
        status.SetBounds(24, 72, 602, 95);
        note.SetBounds(24, 173, 602, 64);
        note.ForeColor = Color.FromArgb(159, 166, 186);
        note.Text = "更新到现有安装目录：" + root + "\n账号、游戏目录、设置和待上传扫描均保留。";
        action.SetBounds(470, 265, 156, 40);
        cancel.SetBounds(304, 265, 150, 40);
        details.SetBounds(24, 265, 130, 40);
        foreach (var b in new[] { action, cancel, details })
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Color.FromArgb(38, 42, 56);
            b.ForeColor = ForeColor;
        }
        action.Text = "立即更新";
        cancel.Text = "取消";
        details.Text = "查看详情";
        details.Visible = false;
        detail.SetBounds(24, 327, 602, 150);
        detail.Multiline = true;
        detail.ReadOnly = true;
        detail.ScrollBars = ScrollBars.Vertical;
        detail.Visible = false;
        Controls.AddRange(new Control[] { heading, status, note, action, cancel, details, detail });
        details.Click += delegate
        {
            detail.Visible = !detail.Visible;
            ClientSize = new Size(650, detail.Visible ? 495 : 330);
            details.Text = detail.Visible ? "收起详情" : "查看详情";
        };
        // Before a release is known the button rechecks, and afterwards it downloads, so a failed
        // download retries the download while a failed check retries the check.
        action.Click += async delegate
        {
            if (finished) { Close(); return; }
            if (release == null) await Check();
            else await DownloadAndInstall();
        };
        // While working, Cancel only requests cancellation; Busy disables this button during
        // replacement, so the installer cannot be interrupted from here.
        cancel.Click += delegate { if (working) { if (cancellation != null) cancellation.Cancel(); } else Close(); };
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // Closing is refused while work runs; outside replacement it also cancels, so a second
            // close attempt succeeds once the task unwinds to Idle.
            if (working) { e.Cancel = true; if (!installing && cancellation != null) cancellation.Cancel(); }
            else if (!finished) Defer();
        };
        // Preview mode opens no pipe and runs no automatic check, which leaves parentWriter null.
        if (!preview) Shown += async delegate
        {
            try
            {
                parent = new NamedPipeClientStream(".", parentPipe, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Waits at most 10 seconds for the parent; a timeout lands in Failure instead of
                // leaving the form stuck.
                await parent.ConnectAsync(10000);
                parentReader = new StreamReader(parent);
                parentWriter = new StreamWriter(parent) { AutoFlush = true };
                await Check();
            }
            catch (Exception ex) { Failure("无法连接同步器", ex); }
        };
    }

    /// <summary>
    /// Tells the parent that the user postponed the offered version, once per check and only when a
    /// release is pending and the pipe exists; pipe errors are swallowed so closing still goes
    /// ahead.
    /// </summary>
    private void Defer()
    {
        if (deferred || release == null || parentWriter == null) return;
        try { parentWriter.WriteLine("DEFER\t" + release.version); deferred = true; }
        catch (IOException) { } catch (ObjectDisposedException) { }
    }

    private void Busy(string title, bool replacement)
    {
        working = true;
        // replacement=true marks the phase where the old executable is being swapped, which both
        // the Cancel button and FormClosing treat as uncancellable.
        installing = replacement;
        heading.Text = title;
        action.Enabled = false;
        cancel.Enabled = !replacement;
        cancel.Text = "取消";
        details.Visible = detail.Visible = false;
        ClientSize = new Size(650, 330);
    }

    private void Idle()
    {
        working = installing = false;
        action.Enabled = true;
        cancel.Enabled = true;
    }

    private void Failure(string title, Exception ex)
    {
        // Async continuations can finish after the form is gone, and touching disposed controls
        // would throw.
        if (IsDisposed) return;
        Idle();
        heading.Text = title;
        status.Text = "更新未完成，已保存的数据会保留。请查看详情后重试。";
        detail.Text = ex.ToString();
        details.Visible = true;
        action.Text = "重试";
        cancel.Text = "关闭";
    }

    /// <summary>
    /// Accepts only HTTPS on the fixed update host at the default port, under /downloads/, with no
    /// user-info part; redirects are disabled elsewhere, so this check covers the final download
    /// address.
    /// </summary>
    internal static bool Trusted(Uri uri)
    {
        return uri.Scheme == "https" && uri.Host == "www.updates.example" &&
            uri.IsDefaultPort &&
            uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) &&
            uri.UserInfo.Length == 0;
    }

    internal static Release Parse(string json, string channel)
    {
        var value = new JavaScriptSerializer().Deserialize<Release>(json);
        Version version;
        Uri uri;
        // The channel test accepts an exact match, or a missing channel field when "lite" is
        // requested; for example "standalone" requires channel "standalone". The hash must be
        // exactly 64 hex characters of either case.
        if (value == null || !Version.TryParse(value.version, out version) ||
            (value.channel != channel && (channel != "lite" || value.channel != null)) ||
            !Uri.TryCreate(value.executable, UriKind.Absolute, out uri) ||
            !Trusted(uri) || value.size < 1 || value.size > 250L * 1024 * 1024 ||
            !Regex.IsMatch(value.sha256 ?? "", @"\A[a-fA-F0-9]{64}\z"))
            throw new IOException("更新版本、下载地址或校验信息无效");
        return value;
    }

    private async Task Check()
    {
        // Resetting release and deferred first means a failed or repeated check never leaves a
        // stale offer that Defer or the action button would act on.
        release = null;
        deferred = false;
        Busy("正在检查更新…", false);
        status.Text = "正在连接咕咕官网，获取版本信息。";
        cancellation = new CancellationTokenSource();
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // AllowAutoRedirect is off, so a redirect response fails EnsureSuccessStatusCode
            // instead of being followed to another host.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) })
            using (var response = await client.GetAsync("https://www.updates.example/downloads/assistant" +
                (channel == "standalone" ? "-standalone" : "") + "-latest.json",
                cancellation.Token))
            {
                response.EnsureSuccessStatusCode();
                // Buffering with a 64 KiB cap makes an oversized response fail before it is
                // parsed.
                await response.Content.LoadIntoBufferAsync(64 * 1024);
                release = Parse(await response.Content.ReadAsStringAsync(), channel);
            }
            // A Cancel click that arrives after the response has been read is still honoured
            // instead of showing an offer.
            cancellation.Token.ThrowIfCancellationRequested();
            Idle();
            // Comparison is numeric per component, so 1.2.10 is newer than 1.2.9; a current value
            // that is not a version throws and is reported through Failure.
            if (Version.Parse(release.version) <= Version.Parse(current))
            {
                release = null;
                heading.Text = "咕咕赚钱助手同步器已是最新版本";
                status.Text = "当前版本：" + current + "\n正在检查咕咕赚钱助手插件…";
                action.Enabled = false;
                // When no update is needed, the parent is told LATEST and its one-line reply, or a
                // default when the pipe closes, becomes the final status.
                await parentWriter.WriteLineAsync("LATEST");
                var pluginNotice = await parentReader.ReadLineAsync();
                if (!IsDisposed)
                {
                    status.Text = "当前版本：" + current + "\n" +
                        (pluginNotice ?? "插件检查已结束");
                    finished = true;
                    action.Text = "完成";
                    action.Enabled = true;
                    cancel.Visible = false;
                }
            }
            else
            {
                heading.Text = "发现新版本 " + release.version;
                status.Text = "当前版本：" + current + "\n下载并校验后，自动保存任务、更新并重新打开同步器。";
                action.Text = "立即更新";
                cancel.Text = "暂不更新";
            }
        }
        catch (OperationCanceledException)
        {
            // An HttpClient timeout also raises OperationCanceledException but without a cancel
            // request, so the token state separates a user cancel from the 20-second timeout.
            if (cancellation.IsCancellationRequested) { Idle(); heading.Text = "已取消检查"; status.Text = "当前版本可继续使用。"; action.Text = "重新检查"; }
            else Failure("检查更新超时", new IOException("连接官网超时，请稍后重试。"));
        }
        catch (Exception ex)
        {
            release = null;
            Failure("无法检查更新", ex);
        }
        finally { cancellation.Dispose(); cancellation = null; }
    }

    private async Task DownloadAndInstall()
    {
        Busy("正在下载更新…", false);
        cancellation = new CancellationTokenSource();
        try
        {
            var updateFolder = InstallFiles.Child(root, Path.Combine("data", "updates", channel, release.version));
            Directory.CreateDirectory(updateFolder);
            var temporary = InstallFiles.Child(updateFolder, "ValsaVio.exe.part");
            string package = InstallFiles.Child(updateFolder, "ValsaVio.exe");
            // An earlier complete download is reused only when both its length and its SHA-256
            // match; the expected hash is lowercased before comparing with the Digest result.
            bool ready = File.Exists(package) && new FileInfo(package).Length == release.size &&
                await Task.Run(() => OperationProgress.Digest(package,
                    OperationProgress.OnContext(s => status.Text = s), "校验已下载文件",
                    cancellation.Token)) == release.sha256.ToLowerInvariant();
            if (!ready)
            {
                HttpMessageHandler handler = downloadHandler;
                if (handler == null)
                {
                    handler = new HttpClientHandler { AllowAutoRedirect = false };
                }
                // The client disposes the handler only when it created it here; an injected
                // handler stays with its supplier.
                using (var client = new HttpClient(handler, downloadHandler == null) { Timeout = Timeout.InfiniteTimeSpan })
                    await PackageDownload.Fetch(client, new Uri(release.executable),
                        temporary, release.size, release.sha256,
                        s => status.Text = s, "下载咕咕赚钱助手同步器", 6, 30000, 2000,
                        cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // File.Move will not overwrite, so a stale or mismatched package is deleted before
                // the verified .part file is renamed into place.
                if (File.Exists(package)) File.Delete(package);
                File.Move(temporary, package);
            }
            cancellation.Token.ThrowIfCancellationRequested();
            // From here the phase cannot be cancelled, because the installer is stopping the old
            // process.
            Busy("正在更新，请稍候…", true);
            status.Text = "正在保存任务并退出旧版同步器…";
            await RunInstaller(package);
            Idle();
            finished = true;
            heading.Text = "更新完成";
            status.Text = "咕咕赚钱助手同步器已更新至 " + release.version + "，已启动新版本。";
            status.ForeColor = Color.FromArgb(99, 208, 159);
            action.Text = "完成";
            cancel.Visible = false;
        }
        catch (OperationCanceledException)
        {
            Idle(); heading.Text = "已取消更新";
            status.Text = "已保留下载进度，当前版本可继续使用。";
            action.Text = "继续更新"; cancel.Text = "关闭";
        }
        catch (Exception ex) { Failure("更新未完成", ex); }
        finally { cancellation.Dispose(); cancellation = null; }
    }

    private async Task RunInstaller(string package)
    {
        // A random suffix gives each install run its own pipe, so separate runs never share a
        // connection.
        string pipeName = "GarsaNia.Install." + Guid.NewGuid().ToString("N");
        using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        {
            // Listening starts before the process is launched so the installer can connect right
            // away.
            var connected = pipe.WaitForConnectionAsync();
            var start = new ProcessStartInfo(package,
                "--apply-update-silent " + parentPid + " " +
                Launcher.Quote(target) + " " + pipeName);
            start.UseShellExecute = false; start.CreateNoWindow = true;
            using (var installer = Process.Start(start))
            {
                if (installer == null) throw new IOException("无法启动更新程序");
                var exited = Task.Run(() => installer.WaitForExit());
                // Whichever comes first among connection, installer exit and 30 seconds decides; a
                // hung installer is killed, and an exited one is only awaited, before reporting
                // failure.
                var first = await Task.WhenAny(connected, exited, Task.Delay(30000));
                if (first != connected)
                {
                    if (first != exited) installer.Kill();
                    await exited;
                    throw new IOException("更新程序未能连接，请重试。");
                }
                await connected;
                string final = null;
                using (var reader = new StreamReader(pipe))
                {
                    for (string line; (line = await reader.ReadLineAsync()) != null; )
                    {
                        // The last SUCCESS or ERROR line is the result; every other line is
                        // progress, with literal \n sequences turned into line breaks.
                        if (line.StartsWith("SUCCESS\t") || line.StartsWith("ERROR\t")) final = line;
                        else status.Text = line.Replace("\\n", "\n");
                    }
                }
                await exited;
                // Success needs a SUCCESS line and exit code 0. For "ERROR\tdisk full" the message
                // becomes "disk full"; a missing result, or SUCCESS with a nonzero exit code,
                // gives the generic message.
                if (final == null || !final.StartsWith("SUCCESS\t") || installer.ExitCode != 0)
                    throw new IOException(final == null || final.StartsWith("SUCCESS\t") ? "更新程序意外退出；请重试。" :
                        final.Substring("ERROR\t".Length).Replace("\\n", "\n"));
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The parent pipe is opened in Shown rather than in the constructor, so it may be null
        // here.
        if (disposing && parent != null) parent.Dispose();
        base.Dispose(disposing);
    }

    internal static void Run(string[] args)
    {
        InstallFiles.ConfigurePaths();
        Application.EnableVisualStyles();
        // The session-local named mutex limits this dialog to one instance per session; when it
        // cannot be acquired, the call returns without showing anything.
        using (var mutex = new Mutex(false, @"Local\GarsaNia.UpdateDialog"))
        {
            if (!InstallFiles.Acquire(mutex)) return;
            // The mutex is released in finally, so a constructor exception from invalid arguments
            // still frees it for the next launch.
            try { using (var dialog = new UpdateDialog(args)) Application.Run(dialog); }
            finally { mutex.ReleaseMutex(); }
        }
    }
}
