/*
 * Checks a JSON release manifest, downloads a verified executable into a per-channel, per-version
 * folder under the local store, and hands it to a new process that replaces the installed
 * executable. RunDialog runs a copy of the installed executable from a throwaway session folder in
 * dialog mode and serves it over a named pipe: DEFER lines record a skipped version in settings,
 * and LATEST lines are answered with a one-line plugin notice. Prepare reuses an already
 * downloaded file when its size and SHA-256 match, otherwise checks storage limits and downloads
 * through a .part file. Launch starts that file with the parent process id and current path, and
 * Apply, running in the new process, validates those arguments, takes a per-target mutex and
 * replaces the target.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace GarsaNia;

/// <summary>Checks, downloads and applies updates of the installed executable.</summary>
internal static class SoftwareUpdate {
    internal const string Channel = "lite";
    internal const string ManifestUrl = "https://www.assistant-updates.example/downloads/assistant-latest.json";

    /// <summary>Show the update window in a separate process started from a private copy.</summary>
    internal static async Task RunDialog(Preferences settings, Func<Task<string>> checkPlugin) {
        await StorageMaintenance.CompleteBeforeUpdate();
        string executable = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? throw new IOException("无法确定同步器位置");
        string root = InstallFiles.RootForExecutable(executable);
        if (!InstallFiles.Installed(root)) throw new IOException("请先运行安装包安装咕咕赚钱助手同步器。");
        string updates = InstallFiles.Child(LocalStore.Root, "updates");
        Directory.CreateDirectory(updates);
        // Only folders named dialog- plus 32 lowercase hex digits, the Guid "N" format used below,
        // are removed, and only when not in use; IO and permission errors are ignored so a locked
        // folder does not stop the dialog from opening.
        foreach (string old in Directory.GetDirectories(updates, "dialog-*"))
            if (Regex.IsMatch(Path.GetFileName(old), @"\Adialog-[a-f0-9]{32}\z")) try {
                if (!InstallFiles.InUse(old)) InstallFiles.DeleteTree(old);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        // A fresh session folder per dialog lets the copied executable run while the installed one
        // can still be replaced.
        string session = InstallFiles.Child(updates, "dialog-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(session);
        try {
            string copy = InstallFiles.Child(session, "ValsaVio.exe");
            File.Copy(Path.Combine(root, "ValsaVio.exe"), copy);
            string pipeName = "GarsaNia.UpdateHost." + Guid.NewGuid().ToString("N");
            using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var start = new ProcessStartInfo(copy) { UseShellExecute = false };
            // The child receives, in order: the dialog flag, the installed executable path, this
            // process id, the channel, the current version and the pipe name.
            foreach (string argument in new[] { "--update-dialog", executable, Environment.ProcessId.ToString(), Channel, VersionNumber, pipeName })
                start.ArgumentList.Add(argument);
            using var child = Process.Start(start) ?? throw new IOException("无法打开更新窗口");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            Task connect = pipe.WaitForConnectionAsync(timeout.Token), exit = child.WaitForExitAsync();
            // If the child exits before connecting, exit code zero ends the dialog without the
            // pipe and any other code throws; if the 20-second timeout fires first, awaiting
            // connect throws instead.
            if (await Task.WhenAny(connect, exit) == exit) { if (child.ExitCode != 0) throw new IOException("更新窗口启动失败"); return; }
            await connect;
            using var reader = new StreamReader(pipe, new UTF8Encoding(false));
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            string? line;
            while ((line = await reader.ReadLineAsync()) != null) {
                // The prefix is six characters, so "DEFER\t2.4.1" stores "2.4.1"; a version that
                // does not parse is ignored.
                if (line.StartsWith("DEFER\t", StringComparison.Ordinal) && Version.TryParse(line[6..], out _)) Defer(settings, line[6..]);
                if (line == "LATEST") {
                    string notice;
                    // A failing plugin check becomes the notice text rather than ending the
                    // session.
                    try { notice = await checkPlugin(); } catch (Exception e) { notice = "咕咕赚钱助手插件检查未完成：" + e.Message; }
                    // CR and LF become spaces so the reply stays one line for the child's line
                    // reads; a write IOException means the child has gone away, so the loop stops.
                    try { await writer.WriteLineAsync(notice.Replace('\r', ' ').Replace('\n', ' ')); }
                    catch (IOException) { break; }
                }
            }
            // The session folder is only cleaned up after the child has exited.
            await exit;
        } finally {
            try { if (!InstallFiles.InUse(session)) InstallFiles.DeleteTree(session); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Three-part semantic version embedded in this build.</summary>
    internal static string VersionNumber => typeof(SoftwareUpdate).Assembly.GetName().Version!.ToString(3);
    /// <summary>Four-part build shown to users; update comparison still uses <see cref="VersionNumber"/>.</summary>
    internal static string DisplayBuild => typeof(SoftwareUpdate).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? VersionNumber;
    /// <summary>
    /// Unparseable candidates are never newer; Version compares numerically, so "2.10.0" is newer
    /// than "2.9.3".
    /// </summary>
    internal static bool IsNewer(string candidate) => Version.TryParse(candidate, out Version? parsed) && parsed > Version.Parse(VersionNumber);
    internal static string DisplayVersion => DisplayBuild;
    internal sealed record Release(string version, string executable, string sha256, long size, string channel);

    /// <summary>
    /// A manifest without a channel is accepted; otherwise it must equal Channel exactly.
    /// </summary>
    internal static bool AcceptsChannel(string? channel) => channel is null or Channel;
    /// <summary>
    /// Accepts only https on the default port, the manifest's host, a path under /downloads/ and no
    /// user info.
    /// </summary>
    internal static bool Trusted(Uri uri) => uri.Scheme == "https" && uri.Host == "www.assistant-updates.example" && uri.IsDefaultPort && uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) && uri.UserInfo.Length == 0;
    internal static async Task<Release?> CheckRelease() {
        // Redirects are disabled, so the manifest must be served directly from ManifestUrl.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
        Release release = await client.GetFromJsonAsync<Release>(ManifestUrl) ?? throw new InvalidDataException("更新版本信息无效");
        if (!AcceptsChannel(release.channel) || !Version.TryParse(release.version, out _)) throw new InvalidDataException("更新版本信息无效");
        // Null means the published release is not newer than this build; invalid manifests throw
        // instead.
        return IsNewer(release.version) ? release : null;
    }

    /// <summary>
    /// A manual check always prompts; otherwise AutoUpdate must be on and the version must differ
    /// from the deferred one, since &amp;&amp; binds tighter than ||.
    /// </summary>
    internal static bool ShouldPrompt(Preferences settings, string version, bool manual) => manual || settings.AutoUpdate && settings.DeferredUpdateVersion != version;
    internal static void Defer(Preferences settings, string version) { settings.DeferredUpdateVersion = version; LocalStore.Save(settings); }

    internal static async Task<string?> Prepare(Release release, Action<string>? progress) {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        // Validation is repeated because Prepare can be given any Release, not only one from
        // CheckRelease.
        if (release is null || !AcceptsChannel(release.channel) || !Version.TryParse(release.version, out _)) throw new InvalidDataException("更新版本信息无效");
        if (!IsNewer(release.version)) return null;
        // Sizes must lie between 1 and 262,144,000 bytes (250 MiB), and the digest must be 64 hex
        // digits in either case.
        if (!Uri.TryCreate(release.executable, UriKind.Absolute, out Uri? url) || !Trusted(url) || release.size < 1 || release.size > 262_144_000
         || !Regex.IsMatch(release.sha256 ?? "", @"\A[a-fA-F0-9]{64}\z")) throw new InvalidDataException("更新下载地址或校验信息无效");
        await StorageMaintenance.CompleteBeforeUpdate();
        string folder = InstallFiles.Child(LocalStore.Root, Path.Combine("updates", Channel, release.version));
        Directory.CreateDirectory(folder);
        string path = InstallFiles.Child(folder, "ValsaVio.exe");
        // A previous download is reused only if both its length and its SHA-256 match the
        // manifest; hashing runs on the thread pool.
        bool ok = File.Exists(path) && new FileInfo(path).Length == release.size;
        if (ok) ok = string.Equals(await Task.Run(delegate { return InstallFiles.Digest(path); }), release.sha256, StringComparison.OrdinalIgnoreCase);
        if (ok) return path;
        string partial = InstallFiles.Child(folder, "ValsaVio.exe.part");
        // The remaining bytes are added to current usage before the download starts.
        long remaining = Math.Max(0, release.size - (File.Exists(partial) ? new FileInfo(partial).Length : 0));
        // Limits are 268,435,456 bytes (256 MiB) for the updates folder and 805,306,368 bytes (768
        // MiB) for the whole local store.
        if (await Task.Run(delegate { return StorageBudget.Bytes(Path.Combine(LocalStore.Root, "updates")) + remaining > 268_435_456
            || StorageBudget.Bytes(LocalStore.Root) + remaining > 805_306_368; }))
            throw new IOException("本地存储容量受限，暂缓下载更新；未上传扫描不会删除，请先完成上传或检查目录占用。");
        await PackageDownload.Fetch(client, url, partial, release.size, release.sha256, progress, "下载同步器 · 咕咕官网", 6, 30_000, 2_000);
        // The finished download replaces any stale file of the same version.
        File.Move(partial, path, true);
        return path;
    }

    internal static void Launch(string path) {
        string current = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? throw new InvalidDataException("无法确定安装路径");
        var start = new ProcessStartInfo(path) { UseShellExecute = false };
        // Apply in the started process expects exactly these three arguments in this order.
        foreach (string argument in new[] { "--apply-update", Environment.ProcessId.ToString(), current }) start.ArgumentList.Add(argument);
        if (Process.Start(start) == null) throw new IOException("无法启动更新程序");
    }
    internal static bool Apply(string[] args) {
        // Returning false tells the caller this is a normal start, not an update run.
        if (args.Length == 0 || args[0] != "--apply-update") return false;
        if (args.Length != 3 || !int.TryParse(args[1], out int owner)) throw new InvalidDataException("更新参数无效");
        string updater = Path.GetFullPath(System.Reflection.Assembly.GetEntryAssembly()!.Location), target = Path.GetFullPath(args[2]);
        string updates = Path.GetFullPath(Path.Combine(LocalStore.Root, "updates")) + Path.DirectorySeparatorChar;
        // The updater must run from inside the updates folder, must not be the target, and the
        // target must be an existing .exe.
        if (!updater.StartsWith(updates, StringComparison.OrdinalIgnoreCase) || updater.Equals(target, StringComparison.OrdinalIgnoreCase) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(target)) throw new InvalidDataException("更新路径无效");
        // Hashing the upper-cased full path maps differently cased paths to the same lock, and the
        // Local prefix scopes it to the current session.
        string mutexName = "Local\\GarsaNia.Update." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(target.ToUpperInvariant())));
        using var single = new Mutex(false, mutexName);
        bool gotLock;
        // WaitOne(0) does not wait, so a second updater fails at once; an abandoned mutex is
        // treated as acquired.
        try { gotLock = single.WaitOne(0); }
        catch (AbandonedMutexException) { gotLock = true; }
        if (!gotLock) throw new IOException("这个助手正在更新，请等待已有更新窗口完成。");
        try {
            InstallFiles.WaitForUpdateTarget(owner, target, false);
            // After replacement, the callback restarts the path it is given through the shell.
            UpdateReplacement.Replace(updater, target, delegate(string path) {
                if (Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }) == null) throw new IOException("无法重启助手");
            }, 30_000);
        } finally { single.ReleaseMutex(); }
        return true;
    }
}
