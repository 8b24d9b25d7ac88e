/*
 * Supports installing and updating a program. It waits for a running instance at an expected path
 * to exit, asking it to stop through a named mutex and event. It resolves paths so file work stays
 * inside a root and passes through no reparse points, and it copies, deletes and hashes folder
 * trees. It moves settings and queued files from a per-user legacy folder into the install's data
 * folder, merging the JSON settings, and it switches a per-user Run registry entry on or off. The
 * thread-static Checkpoint is invoked at the start of each Walk, DeleteTree and DeleteValidated
 * call and before each migrated file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;

internal static class InstallFiles {
    /// <summary>
    /// Installed returns true only when the first line of the marker file equals this exact text.
    /// </summary>
    internal const string Marker = "GarsaNia.Assistant.Install.v2";
    internal const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarsaNiaAssistant";
    /// <summary>
    /// Each thread sets its own callback, and null disables checks; an exception thrown from it
    /// propagates out of the current tree operation, leaving any work already done in place.
    /// </summary>
    [ThreadStatic] internal static Action Checkpoint;
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
    // Under Mono a process's image is mono itself: its program is the .exe it has mapped; WaitForExit returns at once for another's process.
    internal static string Image(int pid) { try { return File.ReadLines("/proc/" + pid + "/maps").Where(l => l.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(l.IndexOf('/'))).FirstOrDefault() ?? ""; } catch (IOException) { return ""; } }
    /// <summary>
    /// Polls HasExited every 100 ms; with timeout 0 it checks once and returns false immediately if
    /// the process is still running.
    /// </summary>
    internal static bool Exited(Process process, int timeout) { for (var watch = Stopwatch.StartNew(); !process.HasExited; Thread.Sleep(100)) if (watch.ElapsedMilliseconds >= timeout) return false; return true; }
    /// <summary>
    /// Returns silently if the pid is gone or has exited; otherwise it requires the process image
    /// to equal target, optionally asks it to stop, and waits up to 60 seconds.
    /// </summary>
    internal static void WaitForUpdateTarget(int pid, string target, bool requestExit = false) {
        Process process; try { process = Process.GetProcessById(pid); } catch (ArgumentException) { return; }
        using (process) {
            try {
                if (process.HasExited) return;
                // The 32768-character buffer allows long paths; size is passed in as the capacity
                // and receives the length actually written.
                StringBuilder name = new StringBuilder(32768); int size = name.Capacity;
                // With '/' as the separator the image comes from Image, and an empty result counts
                // as failure; otherwise the Win32 query on the process handle is used.
                if (!(Path.DirectorySeparatorChar == '/' ? name.Append(Image(pid)).Length > 0 : QueryFullProcessImageName(process.Handle, 0, name, ref size))) {
                    int code = Marshal.GetLastWin32Error();
                    // On Windows the timeout is 0, so a failed query is tolerated only if the
                    // process has already exited.
                    if (Exited(process, Path.DirectorySeparatorChar == '/' ? 5000 : 0)) return; // Mono unmaps the program while it exits
                    throw new Win32Exception(code, "无法确认待退出同步器的位置");
                }
                if (!Same(name.ToString(), target)) throw new IOException("更新目标不匹配，已停止更新");
            } catch (InvalidOperationException) {
                if (process.HasExited) return;
                throw;
            }
            if (requestExit) RequestExit();
            if (!Exited(process, 60000)) throw new IOException("旧版同步器仍在保存任务，请稍后重试。");
        }
    }
    internal static void ConfigurePaths() {
        // Found through reflection, so on a runtime without AppContext.SetSwitch nothing happens;
        // clearing these two switches lets System.IO accept paths beyond the legacy length limit.
        Type app = typeof(object).Assembly.GetType("System.AppContext"); MethodInfo set = app == null ? null : app.GetMethod("SetSwitch", new[] { typeof(string), typeof(bool) });
        if (set != null) { set.Invoke(null, new object[] { "Switch.System.IO.UseLegacyPathHandling", false }); set.Invoke(null, new object[] { "Switch.System.IO.BlockLongPaths", false }); }
    }
    internal static bool Acquire(Mutex gate) {
        // An abandoned mutex means its previous owner died; the wait still grants ownership, so it
        // counts as acquired and the caller must release it.
        try { return gate.WaitOne(0); }
        catch (AbandonedMutexException) { return true; }
    }
    /// <summary>
    /// If the named mutex is free, no instance holds it and the method returns at once. Otherwise
    /// it signals the stop event and retries 200 times at 100 ms, about 20 seconds, before
    /// throwing; suffix selects a different mutex and event pair.
    /// </summary>
    internal static void RequestExit(string suffix = "") {
        using (Mutex gate = new Mutex(false, "Local\\GarsaNia.Assistant" + suffix)) {
            if (Acquire(gate)) { gate.ReleaseMutex(); return; }
            using (EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\GarsaNia.Assistant.Stop" + suffix)) stop.Set();
            for (int i = 0; i < 200; i++) { Thread.Sleep(100); if (Acquire(gate)) { gate.ReleaseMutex(); return; } }
            throw new IOException("同步器未能正常退出。请打开同步器退出后点击重试；若旧版没有窗口，可在任务管理器结束 ValsaVio.exe 后重试。待上传扫描会保留。");
        }
    }
    /// <summary>
    /// Trimming the trailing separator makes "C:\a\" and "C:\a" compare equal in Same.
    /// </summary>
    internal static string Full(string p) { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar); }
    internal static bool Same(string a, string b) { return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// The result must lie strictly below root. With root C:\App, "..\x" resolves to C:\x, which
    /// fails the C:\App\ prefix test, and "." resolves to C:\App itself, which lacks the trailing
    /// separator and is also rejected.
    /// </summary>
    internal static string Child(string root, string relative) {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new IOException("无效文件路径");
        string path = Path.GetFullPath(Path.Combine(root, relative.Replace('\\', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(Full(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("文件超出安装目录");
        NoLinks(path); return path;
    }
    /// <summary>
    /// Checks the path and every ancestor up to the drive root, skipping components that do not
    /// exist yet.
    /// </summary>
    internal static void NoLinks(string p) {
        for (var d = new DirectoryInfo(Path.GetFullPath(p)); d != null; d = d.Parent)
            if ((File.Exists(d.FullName) || Directory.Exists(d.FullName)) && (File.GetAttributes(d.FullName) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("请勿使用符号链接或目录联接：" + d.FullName);
    }
    /// <summary>
    /// Depth-first; every entry is checked for links before it is descended into or passed to file,
    /// so a junction is rejected instead of followed.
    /// </summary>
    internal static void Walk(string root, Action<string> file) { if (Checkpoint != null) Checkpoint(); NoLinks(root); if (!Directory.Exists(root)) return; foreach (string child in Directory.GetFileSystemEntries(root)) { NoLinks(child); if (Directory.Exists(child)) Walk(child, file); else file(child); } }
    /// <summary>
    /// The no-op Walk validates the whole tree before anything is deleted, so a link found anywhere
    /// aborts the operation with nothing removed.
    /// </summary>
    internal static void DeleteTree(string root) { if (Checkpoint != null) Checkpoint(); NoLinks(root); if (!Directory.Exists(root)) return; Walk(root, p => { }); DeleteValidated(root); }
    static void DeleteValidated(string root) {
        if (Checkpoint != null) Checkpoint();
        foreach (string child in Directory.GetFileSystemEntries(root)) {
            if (Directory.Exists(child)) DeleteValidated(child);
            else { File.SetAttributes(child, FileAttributes.Normal); File.Delete(child); }
        }
        Directory.Delete(root);
    }
    /// <summary>
    /// The relative part drops Full(from) plus one separator; for example C:\src\a\b.txt copied
    /// from C:\src gives a\b.txt. Child keeps the destination inside to, and existing files are
    /// overwritten.
    /// </summary>
    internal static void CopyTree(string from, string to) { Walk(from, p => { string dest = Child(to, p.Substring(Full(from).Length + 1)); Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.Copy(p, dest, true); }); }
    /// <summary>
    /// Returns lowercase hexadecimal SHA-256 of the file contents, 64 characters long.
    /// </summary>
    internal static string Digest(string p) { using (SHA256 h = SHA256.Create()) using (FileStream s = File.OpenRead(p)) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Prefers the install subfolder and falls back to the root-level path even when neither file
    /// exists.
    /// </summary>
    internal static string MarkerPath(string root) { var path = Path.Combine(root, "install", "meltato-install.txt"); return File.Exists(path) ? path : Path.Combine(root, "meltato-install.txt"); }
    internal static string OwnedPath(string root) { var path = Path.Combine(root, "install", "meltato-owned-files.txt"); return File.Exists(path) ? path : Path.Combine(root, "meltato-owned-files.txt"); }
    /// <summary>
    /// For C:\P\runtime\x.exe with C:\P\install\meltato-install.txt present, this returns C:\P; in
    /// every other case it returns the executable's own folder.
    /// </summary>
    internal static string RootForExecutable(string exe) {
        string runtime = Path.GetDirectoryName(Path.GetFullPath(exe)), home = Path.GetDirectoryName(runtime);
        return string.Equals(Path.GetFileName(runtime), "runtime", StringComparison.OrdinalIgnoreCase) && home != null && File.Exists(Path.Combine(home, "install", "meltato-install.txt")) ? home : runtime;
    }
    internal static bool Installed(string root) { var marker = MarkerPath(root); return File.Exists(marker) && File.ReadLines(marker).FirstOrDefault() == Marker; }
    internal static string LegacyRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaNia", "Assistant"); } }
    internal static void Migrate(string root) { Migrate(root, LegacyRoot, true, true); }
    /// <summary>
    /// Moves settings.json (when mergeSettings is set) and the queue files into root\data. Each
    /// source is deleted only after its copy is verified, so a failure throws and leaves that
    /// source file in place.
    /// </summary>
    internal static void Migrate(string root, string legacy, bool clean = true, bool mergeSettings = true) {
        string data = Child(root, "data");
        if (Same(legacy, data) || !Directory.Exists(legacy)) return;
        var files = new List<string>();
        string oldSettings = Child(legacy, "settings.json"); if (mergeSettings && File.Exists(oldSettings)) files.Add(oldSettings);
        Walk(Child(legacy, "queue"), p => files.Add(p));
        foreach (string file in files) {
            if (Checkpoint != null) Checkpoint();
            string rel = file.Substring(Full(legacy).Length + 1);
            // Only settings.json and entries under queue go on to be copied.
            if (rel != "settings.json" && !rel.StartsWith("queue" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            string target = Child(data, rel); Directory.CreateDirectory(Path.GetDirectoryName(target));
            string hash = Digest(file);
            if (!File.Exists(target)) File.Copy(file, target);
            else if (rel == "settings.json") MergeSettings(file, target);
            // Settings are exempt from this check because a merged target differs from its source;
            // an existing queue file is never overwritten, so it must already match.
            if (rel != "settings.json" && Digest(target) != hash) throw new IOException("旧扫描与目标文件不一致，已保留原文件");
            // A second hash of the source detects a file that changed while it was being copied.
            if (Digest(file) != hash) throw new IOException("旧数据正在变化，原文件已保留");
            File.Delete(file);
        }
        if (!clean) return;
        // Skips any generated folder that contains the data folder, holds data or queue
        // subfolders, or is in use by a process.
        foreach (string generated in new[] { "App", "runtime", "updates" }) { string p = Child(legacy, generated); if (!Full(data).StartsWith(Full(p) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !Directory.Exists(Path.Combine(p, "data")) && !Directory.Exists(Path.Combine(p, "queue")) && !InUse(p)) DeleteTree(p); }
        RemoveEmpty(legacy);
    }
    internal static Dictionary<string, object> ReadSettings(string path) {
        // The 16 MiB limit applies both to the file size and to the serializer.
        if (new FileInfo(path).Length > 16777216L) throw new IOException("旧配置过大，原文件已保留");
        return new JavaScriptSerializer { MaxJsonLength = 16777216 }.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
    }
    /// <summary>
    /// Missing keys, strings and non-enumerable values all yield an empty sequence.
    /// </summary>
    static IEnumerable<object> Values(Dictionary<string, object> data, string name) { object value; return data.TryGetValue(name, out value) && value is System.Collections.IEnumerable && !(value is string) ? ((System.Collections.IEnumerable)value).Cast<object>() : Enumerable.Empty<object>(); }
    static string Text(Dictionary<string, object> data, string name) { object value; return data.TryGetValue(name, out value) ? Convert.ToString(value) : ""; }
    internal static void MergeSettings(string source, string target) {
        var oldData = ReadSettings(source); var data = ReadSettings(target);
        // Current folders come first, blanks are dropped, and duplicates are removed
        // case-insensitively.
        data["GameFolders"] = Values(data, "GameFolders").Concat(Values(oldData, "GameFolders")).Select<object, string>(Convert.ToString).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var records = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        foreach (object raw in Values(data, "Transfers").Concat(Values(oldData, "Transfers"))) {
            var transfer = raw as Dictionary<string, object>; if (transfer == null) throw new IOException("旧同步记录格式无效，原配置已保留");
            string id = Text(transfer, "Id");
            if (!Regex.IsMatch(id, "^[a-fA-F0-9]{64}$")) throw new IOException("旧扫描标识无效，原配置已保留");
            Dictionary<string, object> current;
            // Current records are read first, so a later duplicate replaces the kept record only
            // when its Status is one of the three listed values.
            if (records.TryGetValue(id, out current)) { if (!new[] { "上传成功", "已收录", "已跳过" }.Contains(Text(transfer, "Status"))) continue; }
            records[id] = transfer;
        }
        data["Transfers"] = records.Values.ToArray();
        var receipts = new Dictionary<string, object>(); object value;
        // Old receipts are applied first, so current values win on duplicate keys; values that are
        // not dictionaries are ignored.
        foreach (Dictionary<string, object> settings in new[] { oldData, data }) if (settings.TryGetValue("CompletedReceipts", out value) && value is Dictionary<string, object>) foreach (var receipt in (Dictionary<string, object>)value) receipts[receipt.Key] = receipt.Value;
        data["CompletedReceipts"] = receipts;
        string json = new JavaScriptSerializer { MaxJsonLength = 16777216 }.Serialize(data); string temporary = target + ".merge-" + Guid.NewGuid().ToString("N");
        // The temporary file is re-read to prove it parses before File.Replace swaps it in;
        // finally removes it if Replace did not consume it.
        try { File.WriteAllText(temporary, json, Encoding.UTF8); ReadSettings(temporary); File.Replace(temporary, target, null); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    internal static bool InUse(string folder) {
        string prefix = Full(folder) + Path.DirectorySeparatorChar;
        // If a main module cannot be read, the process counts as using the folder only when its
        // name has the given prefix; exited processes are ignored.
        foreach (Process p in Process.GetProcesses()) using (p) { try { if (p.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true; } catch (Win32Exception) { if (p.ProcessName.StartsWith("MeltaTo", StringComparison.OrdinalIgnoreCase)) return true; } catch (InvalidOperationException) { } }
        return false;
    }
    /// <summary>
    /// Bottom-up, so folders that become empty after their children are removed are deleted as
    /// well.
    /// </summary>
    internal static void RemoveEmpty(string folder) { NoLinks(folder); if (!Directory.Exists(folder)) return; foreach (string child in Directory.GetDirectories(folder)) RemoveEmpty(child); if (Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder); }
    internal static void AutoStart(string target, bool on) { AutoStart(target, on, @"Software\Microsoft\Windows\CurrentVersion\Run"); }
    /// <summary>
    /// Switching off deletes the value without throwing when it is absent.
    /// </summary>
    internal static void AutoStart(string target, bool on, string key) { using (var k = Registry.CurrentUser.CreateSubKey(key)) { if (on) k.SetValue("GarsaNiaAssistant", "\"" + target + "\" --tray"); else k.DeleteValue("GarsaNiaAssistant", false); } }
}
