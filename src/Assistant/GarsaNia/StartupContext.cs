/*
 * Runs a WinForms startup phase that loads local data on a worker thread before creating the main
 * window, with a tray icon and a progress window that appears only if loading is slow. A 200 ms UI
 * timer starts the load and polls three named events, so another process can ask this one to show
 * itself or stop, and gets an acknowledgement back. Shutdown always goes through CloseStartup, or
 * through the main window's Exit once it exists. Also holds the log writer and the storage limits
 * that prune finished transfers and oversized logs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;
using System.Net.Http.Json;
using Microsoft.Win32;

namespace GarsaNia;

internal sealed class StartupContext : ApplicationContext
{
    private readonly Form startupWindow;
    private readonly Label progress;
    private readonly Button retry;
    private readonly NotifyIcon tray;
    /// <summary>
    /// Runs on the UI thread: it starts the load on its first tick and then polls the cross-process
    /// events every 200 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer signals;
    /// <summary>
    /// Cancelled by CloseStartup; the worker checks it directly and through
    /// InstallFiles.Checkpoint.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private Task? loading;
    private MainForm? mainWindow;
    /// <summary>
    /// Set once by CloseStartup; it stops new loads, stops a finished load from opening the main
    /// window, and lets the FormClosing handler allow the final Close.
    /// </summary>
    private bool closing;
    private readonly bool testing;
    private readonly bool background;
    private readonly DateTime began = DateTime.UtcNow;
    /// <summary>
    /// Makes sure Load starts only once, from the first tick, after the message loop is running.
    /// </summary>
    private bool started;

    internal StartupContext(bool testing = false)
    {
        startupWindow = new StartupWindow { Text = "咕咕赚钱助手同步器", Width = 560, Height = 230, StartPosition = FormStartPosition.CenterScreen, BackColor = Theme.Background, ForeColor = Theme.Text };
        progress = Theme.Label("正在读取本机数据，扫描记录会保留…", 11f, false);
        retry = new Button { Text = "重试", Dock = DockStyle.Bottom, Height = 40, Visible = false };
        tray = new NotifyIcon { Icon = Assets.AppIcon(), Text = "咕咕赚钱助手同步器 · 正在启动", Visible = true };
        signals = new() { Interval = 200 };
        background = Environment.GetCommandLineArgs().Contains("--tray");
        this.testing = testing;
        if (testing)
        {
            // Test runs keep the window fully transparent instead of never creating it, so handles
            // and the message loop still behave normally.
            startupWindow.Opacity = 0;
            startupWindow.ShowInTaskbar = false;
        }
        startupWindow.Icon = Assets.AppIcon();
        progress.Dock = DockStyle.Fill;
        startupWindow.Controls.Add(progress);
        startupWindow.Controls.Add(retry);
        ContextMenuStrip menu = new();
        menu.Items.Add("打开同步器", null, (_, _) => Show());
        menu.Items.Add("退出", null, async (_, _) => await CloseStartup());
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => Show();
        retry.Click += async (_, _) => await Load();
        // A user close is cancelled and sent through CloseStartup, which cancels and awaits the
        // load first; its own Close call passes because closing is then true.
        startupWindow.FormClosing += async (_, e) => { if (!closing) { e.Cancel = true; await CloseStartup(); } };
        signals.Tick += async (_, _) =>
        {
            if (!started)
            {
                started = true;
                _ = Load();
            }
            // The progress window appears only if no main window exists 2 seconds after
            // construction, so fast starts never flash it.
            if (!testing && !background && mainWindow == null && !closing && !startupWindow.Visible && DateTime.UtcNow - began > TimeSpan.FromSeconds(2)) startupWindow.Show();
            // WaitOne(0) polls without blocking, and an auto-reset event clears on a successful
            // wait, so each request is handled once.
            if (InstanceSignals.ShowRequest.WaitOne(0))
            {
                Show();
                InstanceSignals.Acknowledged.Set();
            }
            if (InstanceSignals.StopRequest.WaitOne(0))
            {
                if (mainWindow != null) mainWindow.Exit();
                else await CloseStartup();
            }
        };
        // Reading Handle creates the native window without showing it; SelfTest checks
        // IsHandleCreated.
        _ = startupWindow.Handle;
        signals.Start();
    }
    /// <summary>
    /// Drives the context through stages: 0 sends a show request; 1 waits for the acknowledgement,
    /// then either stops at once (cancel) or goes to 2; 2 waits for the main window, hides it and
    /// sends show again; 3 checks it became visible and sends stop. Reaching stage 4 and returning
    /// from Application.Run means shutdown completed.
    /// </summary>
    internal static void SelfTest(string reportPath, bool cancel = false)
    {
        using StartupContext context = new(true);
        using System.Windows.Forms.Timer timer = new() { Interval = 100 };
        int stage = 0, ticks = 0;
        string? failure = null;
        timer.Tick += (_, _) =>
        {
            try
            {
                // 150 ticks of 100 ms gives the whole lifecycle about 15 seconds.
                if (++ticks > 150) throw new Exception($"startup lifecycle timeout (stage={stage}, ready={context.mainWindow != null}): {context.progress.Text}");
                if (stage == 0)
                {
                    if (!context.startupWindow.IsHandleCreated) throw new Exception("startup UI unavailable");
                    InstanceSignals.ShowRequest.Set();
                    stage = 1;
                }
                else if (stage == 1 && InstanceSignals.Acknowledged.WaitOne(0))
                {
                    if (cancel)
                    {
                        InstanceSignals.StopRequest.Set();
                        stage = 4;
                    }
                    else stage = 2;
                }
                else if (stage == 2 && context.mainWindow != null)
                {
                    context.mainWindow.Hide();
                    InstanceSignals.ShowRequest.Set();
                    stage = 3;
                }
                else if (stage == 3 && InstanceSignals.Acknowledged.WaitOne(0))
                {
                    if (!context.mainWindow!.Visible) throw new Exception("activation failed");
                    InstanceSignals.StopRequest.Set();
                    stage = 4;
                }
            }
            catch (Exception exception)
            {
                failure = exception.ToString();
                timer.Stop();
                // Any failure shuts down whichever window currently owns the loop, so
                // Application.Run returns and the failure is rethrown below.
                if (context.mainWindow != null) context.mainWindow.Exit();
                else _ = context.CloseStartup();
            }
        };
        timer.Start();
        Application.Run(context);
        if (failure != null || stage != 4) throw new Exception(failure ?? "shutdown handshake incomplete");
        File.WriteAllText(reportPath, (cancel ? "PASS exit while startup data load is in progress" : "PASS window responsive during delayed data loading\nPASS duplicate activation while starting\nPASS hidden window restored\nPASS graceful stop signal") + "\n");
    }
    private void Show()
    {
        // Before the main window exists, the request restores the progress window; in tests
        // nothing is shown, but the tick still acknowledges.
        if (mainWindow != null) mainWindow.ShowWindow();
        else if (!testing)
        {
            startupWindow.Show();
            startupWindow.WindowState = FormWindowState.Normal;
            startupWindow.Activate();
        }
    }
    private async Task Load()
    {
        // Ignores calls while a load is still running, such as repeated Retry clicks, or after
        // shutdown has begun.
        if (loading is { IsCompleted: false } || closing) return;
        retry.Visible = false;
        progress.Text = "正在读取配置与待上传扫描…";
        try
        {
            Preferences? settings = null;
            loading = Task.Run(() =>
            {
                // Lets InstallFiles throw cancellation midway once stop is cancelled; it is
                // cleared in finally so later work is unaffected.
                InstallFiles.Checkpoint = () => stop.Token.ThrowIfCancellationRequested();
                try
                {
                    // Test runs simulate a 1.2 s load that returns default preferences.
                    if (testing) { Thread.Sleep(1200); settings = new Preferences(); return; }
                    StartupLog.Write("reading queue and migrating live data");
                    StorageMaintenance.ImportBeforeLoad();
                    stop.Token.ThrowIfCancellationRequested();
                    settings = LocalStore.Load();
                }
                finally { InstallFiles.Checkpoint = null; }
            });
            await loading;
            // Execution is back on the UI thread here; if shutdown began during the await, no main
            // window is created.
            if (closing || stop.IsCancellationRequested) return;
            if (!testing) StartupLog.Write("data ready; opening main window");
            mainWindow = new(testing, settings!);
            // Assigning MainForm makes the context end the message loop when this window closes.
            MainForm = mainWindow;
            mainWindow.FormClosed += (_, _) => { signals.Stop(); tray.Dispose(); startupWindow.Dispose(); };
            // Background starts show the window transparently so it is fully created, then hide it
            // and restore opacity, leaving it hidden until a show request.
            if (testing || background) { mainWindow.Opacity = 0; mainWindow.ShowInTaskbar = false; }
            mainWindow.Show();
            if (background && !testing) { mainWindow.ShowInTaskbar = true; mainWindow.Hide(); mainWindow.Opacity = 1; }
            tray.Visible = false;
            startupWindow.Hide();
            if (!testing) StorageMaintenance.Schedule(settings!.GameFolders);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (!testing) StartupLog.Write("startup error: " + exception.GetType().Name + " " + exception.Message);
            // Failure keeps the startup window, shows the message and enables Retry, which runs
            // Load again.
            progress.Text = "暂时无法读取本机数据，原扫描仍保留。\n" + exception.Message;
            retry.Visible = true;
            if (!testing && !background) startupWindow.Show();
            tray.Text = "咕咕赚钱助手同步器 · 数据读取需要处理";
        }
    }
    private async Task CloseStartup()
    {
        // Repeat calls return at once. Loading is cancelled and awaited, with its errors ignored,
        // so teardown happens after the worker finishes.
        if (closing) return;
        closing = true;
        stop.Cancel();
        try { if (loading != null) await loading; } catch { }
        signals.Stop();
        tray.Dispose();
        startupWindow.Close();
        // Ends Application.Run for this context.
        ExitThread();
    }
}

internal static class InstanceSignals
{
    /// <summary>
    /// Self-test runs add a per-process suffix so their events never reach a normally running
    /// instance.
    /// </summary>
    private static readonly string suffix = Environment.GetCommandLineArgs().Any(a => a is "--startup-self-test" or "--startup-cancel-self-test") ? ".Test." + Environment.ProcessId : "";
    internal static readonly EventWaitHandle ShowRequest = new(false, EventResetMode.AutoReset, "Local\\GarsaNia.Assistant.Show" + suffix);
    internal static readonly EventWaitHandle StopRequest = new(false, EventResetMode.AutoReset, "Local\\GarsaNia.Assistant.Stop" + suffix);
    internal static readonly EventWaitHandle Acknowledged = new(false, EventResetMode.AutoReset, "Local\\GarsaNia.Assistant.Ack" + suffix);
    /// <summary>
    /// Clears any stale acknowledgement, raises a show request and waits up to 5 s for the running
    /// process's timer to acknowledge it before warning the user.
    /// </summary>
    internal static void Activate()
    {
        Acknowledged.Reset();
        ShowRequest.Set();
        if (!Acknowledged.WaitOne(5000))
            MessageBox.Show("已有同步器进程暂未响应。若刚启动，请稍后重试；也可重新运行安装包修复。待上传数据不会因此删除。",
                "咕咕赚钱助手同步器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}

internal static class StartupLog
{
    /// <summary>
    /// Serializes log writes from the UI and worker threads.
    /// </summary>
    private static readonly object gate = new();
    internal static void Write(string text)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(LocalStore.Root);
                string path = Path.Combine(LocalStore.Root, "startup-log.txt");
                // A log over 256 KiB is emptied before appending; each message is cut to 2000
                // characters.
                if (File.Exists(path) && new FileInfo(path).Length > 262_144) File.WriteAllText(path, "");
                File.AppendAllText(path, DateTimeOffset.Now + " " + SoftwareUpdate.VersionNumber + " " + text[..Math.Min(text.Length, 2000)] + Environment.NewLine);
            }
        }
        catch { }
    }
}

internal sealed class StartupWindow : Form
{
    /// <summary>
    /// The progress window does not take focus when shown; Show activates it explicitly.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
}

internal static class StorageBudget
{
    internal const long MiB = 1_048_576, PendingLimit = 300 * MiB, CompletedLimit = 128 * MiB, QueueLimit = 450 * MiB;
    internal const int PendingCountLimit = 100, RecordLimit = 2000, ReceiptLimit = 4096;
    internal static bool Finished(Transfer t) => t.Status is "上传成功" or "已收录" or "已跳过";
    internal static long Bytes(string folder)
    {
        long total = 0;
        InstallFiles.Walk(folder, path => total += new FileInfo(path).Length);
        return total;
    }
    /// <summary>
    /// Rejects the incoming payload if 100 pending transfers with existing files already exist, if
    /// pending bytes plus incoming exceed 300 MiB, or if the whole queue folder plus incoming
    /// exceeds 450 MiB. Example: 290 MiB pending plus 20 MiB incoming is 310 MiB, so it is
    /// rejected.
    /// </summary>
    internal static bool CanAccept(Preferences settings, long incoming)
    {
        Transfer[] pending = settings.Transfers.Where(t => !Finished(t) && File.Exists(t.PayloadFile)).ToArray();
        if (pending.Length >= PendingCountLimit || pending.Sum(t => new FileInfo(t.PayloadFile).Length) + incoming > PendingLimit) return false;
        return Bytes(LocalStore.Queue) + incoming <= QueueLimit;
    }
    internal static bool Maintain(Preferences settings, long now, bool persist = true)
    {
        bool changed = false;
        // Oldest first, so Take in the loop below selects the surplus beyond the newest 2000. With
        // 2005 finished records, the oldest 5 are removed.
        Transfer[] completed = settings.Transfers.Where(Finished).OrderBy(t => t.CompletedAt > 0 ? t.CompletedAt : t.Timestamp).ToArray();
        // Finished records without a completion time are stamped with now; their place in the
        // order still comes from Timestamp.
        foreach (Transfer t in completed) if (t.CompletedAt == 0) { t.CompletedAt = now; changed = true; }
        foreach (Transfer t in completed) TryDeletePayload(t);
        // Removes records finished 7 or more days ago, or beyond the record limit, and keeps their
        // id and time in CompletedReceipts.
        foreach (Transfer t in completed.Where(t => now - t.CompletedAt >= 7 * 24 * 3600).Concat(completed.Take(Math.Max(0, completed.Length - RecordLimit))).Distinct().ToArray())
        {
            // A record is kept if its payload cannot be deleted, so the next pass retries it.
            if (TryDeletePayload(t))
            {
                settings.CompletedReceipts[t.Id] = t.CompletedAt;
                settings.Transfers.Remove(t);
                changed = true;
            }
        }
        // Keeps only the 4096 most recent receipts.
        foreach (string id in settings.CompletedReceipts.OrderByDescending(p => p.Value).Skip(ReceiptLimit).Select(p => p.Key).ToArray())
        {
            settings.CompletedReceipts.Remove(id);
            changed = true;
        }
        if (changed && persist) LocalStore.Save(settings);
        return changed;
    }
    internal static bool TryDeletePayload(Transfer t)
    {
        try
        {
            if (File.Exists(t.PayloadFile))
            {
                InstallFiles.NoLinks(t.PayloadFile);
                File.Delete(t.PayloadFile);
            }
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Keeps the last 256 KiB of each log in place: it reads the tail, writes it at offset 0 and
    /// truncates. A 300 KiB file keeps bytes from 44 KiB to 300 KiB.
    /// </summary>
    internal static void TrimLogs(string data)
    {
        string[] names = ["last-error.txt", "update-error.txt", "cleanup-error.txt", "update.log"];
        foreach (string name in names)
        {
            string path = InstallFiles.Child(data, name);
            if (!File.Exists(path)) continue;
            using FileStream stream = new(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            if (stream.Length <= 262_144) continue;
            byte[] buffer = new byte[262_144];
            stream.Position = stream.Length - buffer.Length;
            stream.ReadExactly(buffer);
            stream.Position = 0;
            stream.Write(buffer);
            stream.SetLength(buffer.Length);
        }
    }
}
