/*
 * Removes an installed assistant in two stages. Run with no arguments from the install folder,
 * Main shows a confirmation dialog, copies its own executable into the temp folder and starts that
 * copy with --remove, the install root, its own process id and two 0/1 flags. The copy checks
 * where it came from and waits for the first process and any "MeltaTo" processes under the root to
 * exit. Holding a named mutex, it cleans game folders if asked, removes shortcuts and the Run
 * entry, calls RemoveOwned to delete manifest-listed files, and removes the Uninstall registry
 * key. A temp copy then schedules its own deletion through PowerShell, and --self-test runs Test
 * against throwaway folders instead.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class Uninstall {
    /// <summary>
    /// Points the working directory at the temp folder so this process does not hold a folder that
    /// is about to be deleted; Test checks that a former working directory can be removed after
    /// this call.
    /// </summary>
    internal static void DetachWorkingDirectory() {
        Environment.CurrentDirectory = Path.GetFullPath(Path.GetTempPath());
    }

    /// <summary>
    /// Runs action until it returns without an IOException, sleeping 100 ms between attempts, and
    /// rethrows the last IOException once timeout ms have passed. Other exception types pass
    /// straight through. With timeout 150 and a file held under FileShare.None, there are about two
    /// retries before the exception reaches the caller, as Test checks.
    /// </summary>
    internal static void RetryLocked(Action action, int timeout = 5000) {
        var watch = Stopwatch.StartNew();
        while (true) {
            try { action(); return; }
            catch (IOException) {
                // The elapsed time is checked only after a failure, so the action runs at least
                // once even when timeout is 0.
                if (watch.ElapsedMilliseconds >= timeout) throw;
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Waits for processes whose name starts with "MeltaTo" and whose executable lies under root.
    /// All of them share one 20 s budget: each wait gets 20000 minus the time already spent, so a
    /// process reached after 15 s gets 5 s. Nothing is killed; a process still running when its
    /// wait ends raises an IOException.
    /// </summary>
    internal static void WaitForInstalledProcesses(string root) {
        var rootPrefix = InstallFiles.Full(root) + Path.DirectorySeparatorChar;
        var watch = Stopwatch.StartNew();
        foreach (var candidate in Process.GetProcesses()) {
            using (candidate) {
                try {
                    // The temp uninstaller copy is also named MeltaToUninstall-..., so its own
                    // process is excluded by id.
                    if (candidate.Id == Process.GetCurrentProcess().Id || !candidate.ProcessName.StartsWith("MeltaTo", StringComparison.OrdinalIgnoreCase)) continue;
                    string processPath;
                    // Reading MainModule throws for processes that have exited or cannot be
                    // inspected; those are skipped rather than waited on.
                    try { processPath = candidate.MainModule.FileName; }
                    catch (InvalidOperationException) { continue; }
                    catch (Win32Exception) { continue; }
                    // The trailing separator in rootPrefix keeps a sibling folder whose name
                    // merely begins with root's name from matching.
                    if (!Path.GetFullPath(processPath).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    // Max keeps the wait at zero once the budget is used up, so WaitForExit(0)
                    // only tests whether the process has already exited.
                    var remaining = Math.Max(0, 20000 - (int)watch.ElapsedMilliseconds);
                    if (!candidate.WaitForExit(remaining)) throw new IOException("同步器进程尚未完全退出（PID " + candidate.Id + "）。为保护正在保存的数据，本次未强制结束进程；请退出同步器后重试卸载。");
                }
                finally { }
            }
        }
    }

    /// <summary>
    /// Deletes each of the two named shortcuts only when WScript.Shell reports a target that
    /// InstallFiles.Same matches to target, so links with the same name that point elsewhere are
    /// kept.
    /// </summary>
    static void RemoveShortcuts(string folder, string target) {
        foreach (var name in new[] { "咕咕赚钱助手.lnk", "咕咕赚钱助手同步器.lnk" }) {
            var file = Path.Combine(folder, name);
            if (File.Exists(file)) {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic shortcut = shell.CreateShortcut(file);
                if (InstallFiles.Same((string)shortcut.TargetPath, target)) File.Delete(file);
            }
        }
    }

    /// <summary>
    /// Merges game folders from two sources: rooted lines of data\installed-games.txt, and rooted
    /// string items of the GameFolders value in data\settings.json. The OrdinalIgnoreCase set
    /// collapses paths that differ only in case. If both files are missing, the result is an empty
    /// array.
    /// </summary>
    static string[] GameFolders(string root) {
        var games = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var history = Path.Combine(root, "data", "installed-games.txt");
        if (File.Exists(history)) foreach (var line in File.ReadAllLines(history)) if (Path.IsPathRooted(line)) games.Add(line);
        var settings = Path.Combine(root, "data", "settings.json");
        if (File.Exists(settings)) {
            var map = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(settings));
            object folders;
            // A plain string value is also IEnumerable, but its items are chars, so the per-item
            // string check drops them all and adds nothing.
            if (map.TryGetValue("GameFolders", out folders) && folders is IEnumerable)
                foreach (var folder in (IEnumerable)folders) if (folder is string && Path.IsPathRooted((string)folder)) games.Add((string)folder);
        }
        return games.ToArray();
    }

    /// <summary>
    /// For each game folder, removes the two addon folders, their SavedVariables files in every
    /// account and the MeltaToAddonBackups folder. By default it refuses to start while any process
    /// name begins with "Wow"; Test passes false to skip that check.
    /// </summary>
    static void RemoveFromGames(string[] games, bool checkProcesses = true) {
        if (checkProcesses) foreach (var process in Process.GetProcesses()) using (process) if (process.ProcessName.StartsWith("Wow", StringComparison.OrdinalIgnoreCase))
            throw new IOException("请完全退出魔兽世界后再清理插件及游戏内数据。");

        foreach (var game in games) {
            // Called on the game folder, and later on each account folder, before anything beneath
            // it is touched.
            InstallFiles.NoLinks(game);
            var addons = InstallFiles.Child(game, "Interface\\AddOns");
            foreach (var name in new[] { "MELTATO", "AuctionArbitrageScanner" }) {
                var folder = InstallFiles.Child(addons, name);
                if (!Directory.Exists(folder)) continue;
                // An addon folder without its own .toc, such as MELTATO\MELTATO.toc, is not
                // treated as ours; the exception stops the cleanup, so later game folders are left
                // as they are.
                if (!File.Exists(Path.Combine(folder, name + ".toc"))) throw new IOException("无法确认插件归属，请手动检查：" + folder);
                InstallFiles.DeleteTree(folder);
            }

            var accounts = InstallFiles.Child(game, "WTF\\Account");
            // Every directory directly under WTF\Account is treated as an account; a folder that
            // has no SavedVariables child, even one itself named SavedVariables, keeps all its
            // files, as Test checks.
            if (Directory.Exists(accounts))
                foreach (var account in Directory.GetDirectories(accounts)) {
                    InstallFiles.NoLinks(account);
                    var saves = InstallFiles.Child(account, "SavedVariables");
                    // The existence check matters because File.Delete throws when the folder is
                    // missing, while a missing file inside an existing folder is simply skipped.
                    if (Directory.Exists(saves))
                        foreach (var file in new[] { "MELTATO.lua", "MELTATO.lua.bak", "AuctionArbitrageScanner.lua", "AuctionArbitrageScanner.lua.bak" })
                            File.Delete(InstallFiles.Child(saves, file));
                }
            var backups = InstallFiles.Child(game, "MeltaToAddonBackups");
            if (Directory.Exists(backups)) InstallFiles.DeleteTree(backups);
        }
    }

    /// <summary>
    /// Validates every manifest entry before deleting anything, then deletes the listed files and
    /// stops if any of them stay locked, leaving data and manifest for a retry. After that it
    /// removes empty folders, optionally data and leftover stage or rollback folders, then the
    /// manifest, and the marker only together with data. Last, it prunes empty parent folders up to
    /// root.
    /// </summary>
    internal static void RemoveOwned(string root, bool removeData) {
        if (!InstallFiles.Installed(root)) throw new IOException("安装记录无效，拒绝清理");
        var owned = InstallFiles.OwnedPath(root);
        var marker = InstallFiles.MarkerPath(root);
        // installation-event.json is added even when the manifest omits it; the case-insensitive
        // Distinct stops an entry that is listed twice from being handled twice.
        var entries = File.ReadAllLines(owned).Concat(new[] { @"install\installation-event.json" }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var entry in entries) {
            // Entries that name data or anything beneath it abort the whole call before any
            // deletion, so a manifest cannot reach user data; the self-test also expects an entry
            // of ..\outside.txt to raise IOException.
            if (entry == "data" || entry.Replace('/', '\\').StartsWith("data\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("安装清单无效");
            InstallFiles.Child(root, entry);
        }
        if (removeData) InstallFiles.Walk(InstallFiles.Child(root, "data"), p => { });

        var blocked = new List<string>();
        // Marker and manifest are skipped here even when they are listed, so they survive until
        // every other file is gone and a failed pass can be rerun.
        foreach (var relative in entries.Where(n => !InstallFiles.Same(InstallFiles.Child(root, n), marker) && !InstallFiles.Same(InstallFiles.Child(root, n), owned))) {
            var file = InstallFiles.Child(root, relative);
            // Attributes are reset to Normal first because File.Delete fails on read-only files;
            // each file gets RetryLocked's default 5 s.
            try { if (File.Exists(file)) RetryLocked(() => { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }); }
            catch (IOException) { blocked.Add(relative); }
            catch (UnauthorizedAccessException) { blocked.Add(relative); }
        }
        // Only the first 12 blocked paths are shown; throwing here leaves data, manifest and
        // marker in place.
        if (blocked.Count > 0) throw new IOException("已移除可删除的程序文件，以下文件仍被占用或无权限；扫描数据及卸载记录保留，可重试：\n" + string.Join("\n", blocked.Take(12)));

        File.Delete(InstallFiles.Child(root, "ValsaVio.exe.previous"));
        // Only the direct parents of entries are listed here; ordering by descending length
        // empties deeper folders before shorter ones are checked. Root and non-empty folders stay.
        var folders = entries.Select(n => Path.GetDirectoryName(InstallFiles.Child(root, n))).Distinct().OrderByDescending(s => s.Length);
        foreach (var folder in folders) if (!InstallFiles.Same(root, folder) && Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0) RetryLocked(() => Directory.Delete(folder));
        if (removeData) {
            InstallFiles.DeleteTree(InstallFiles.Child(root, "data"));
            // A folder is deleted only when its name is .meltato-stage- or .meltato-rollback-
            // followed by a 32-hex-digit GUID in "N" format; other .meltato-* names stay.
            foreach (var path in Directory.GetDirectories(root, ".meltato-*")) {
                var name = Path.GetFileName(path); Guid token;
                foreach (var prefix in new[] { ".meltato-stage-", ".meltato-rollback-" })
                    if (name.StartsWith(prefix) && Guid.TryParseExact(name.Substring(prefix.Length), "N", out token)) InstallFiles.DeleteTree(InstallFiles.Child(root, name));
            }
        }
        File.Delete(owned);
        // When data is kept, the marker stays too; Test checks that Installed(root) still holds
        // after a run with removeData false.
        if (removeData) File.Delete(marker);
        var work = InstallFiles.Child(root, @"install\work");
        if (Directory.Exists(work) && Directory.GetFileSystemEntries(work).Length == 0) RetryLocked(() => Directory.Delete(work));
        // Climbs from each entry's folder toward root, deleting empty folders and stopping at the
        // first non-empty one. This removes chains that were never listed themselves: in the
        // modern-layout test, runtime\zh-Hans and then runtime go, leaving root empty.
        foreach (var relative in entries) { var folder = Path.GetDirectoryName(InstallFiles.Child(root, relative)); while (!InstallFiles.Same(root, folder)) { if (Directory.Exists(folder)) { if (Directory.GetFileSystemEntries(folder).Length != 0) break; RetryLocked(() => Directory.Delete(folder)); } folder = Path.GetDirectoryName(folder); } }
    }

    /// <summary>
    /// Acts only when running as a MeltaToUninstall- copy in temp. A running executable cannot
    /// delete its own file, so it starts a hidden PowerShell that waits for this process id to exit
    /// and then removes the file. -EncodedCommand takes base64 of UTF-16LE text, and doubled single
    /// quotes escape the path inside the literal string.
    /// </summary>
    static void CleanupSelf() {
        var exe = Application.ExecutablePath;
        if (!InstallFiles.Same(Path.GetDirectoryName(exe), Path.GetTempPath()) || !Path.GetFileName(exe).StartsWith("MeltaToUninstall-")) return;
        var script = "$ErrorActionPreference='Stop'; Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '" + exe.Replace("'", "''") + "' -Force";
        Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath(), CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
    }

    [STAThread] static void Main(string[] args) {
        InstallFiles.ConfigurePaths();
        DetachWorkingDirectory();
        Application.EnableVisualStyles();
        try {
        // On failure, the exception text goes to the output file and the exit code is set to 1; on
        // success, Test writes the PASS lines itself.
        if (args.Length == 2 && args[0] == "--self-test") { try { Test(args[1]); } catch (Exception exception) { File.WriteAllText(args[1], exception.ToString()); Environment.ExitCode = 1; } return; }
        if (args.Length == 0) {
            var installRoot = Path.GetDirectoryName(Application.ExecutablePath);
            if (!InstallFiles.Installed(installRoot)) throw new IOException("安装记录无效");
            using (var form = new Form { Text = "卸载咕咕赚钱助手同步器", Width = 680, Height = 380, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, Font = new System.Drawing.Font("Microsoft YaHei UI", 10) }) {
                var message = new Label { Left = 24, Top = 20, Width = 610, Height = 80, Text = "将卸载助手程序、专用运行环境、快捷方式及开机启动项。\n安装目录：" + installRoot };
                var deleteData = new CheckBox { Left = 24, Top = 110, Width = 610, Height = 30, Text = "删除全部助手数据（配置、待上传扫描、更新包、缓存和日志）", Checked = false };
                var games = new CheckBox { Left = 24, Top = 150, Width = 610, Height = 30, Text = "同时删除已配置游戏中的咕咕赚钱助手插件、扫描记录和私人账本", Checked = false };
                var note = new Label { Left = 24, Top = 194, Width = 610, Height = 70, Text = "勾选的数据删除后无法恢复。\n历史系统共享 .NET 不会删除；新版专用运行环境会随程序移除。" };
                var ok = new Button { Left = 410, Top = 280, Width = 110, Height = 30, Text = "确认卸载", DialogResult = DialogResult.OK };
                var cancel = new Button { Left = 535, Top = 280, Width = 100, Height = 30, Text = "取消", DialogResult = DialogResult.Cancel };
                form.Controls.AddRange(new Control[] { message, deleteData, games, note, ok, cancel }); form.CancelButton = cancel;
                // Cancelling or closing the dialog returns with nothing changed.
                if (form.ShowDialog() != DialogResult.OK) return;
                // A randomly named copy in temp runs the removal so the install folder, including
                // Uninstall.exe, can be deleted; stage two and CleanupSelf both require this name
                // prefix and location.
                var temporary = Path.Combine(Path.GetTempPath(), "MeltaToUninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Application.ExecutablePath, temporary);
                // A trailing backslash is trimmed because one just before the closing quote would
                // escape that quote in Windows argument parsing; the arguments come out as, for
                // example, --remove "C:\X" 1234 1 0.
                Process.Start(new ProcessStartInfo(temporary, "--remove \"" + installRoot.TrimEnd('\\') + "\" " + Process.GetCurrentProcess().Id + " " + (deleteData.Checked ? "1" : "0") + " " + (games.Checked ? "1" : "0")) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
                return;
            }
        }
        // Stage two accepts only exactly five arguments: --remove, a root, an integer pid and two
        // flags that are each "0" or "1".
        if (args.Length != 5 || args[0] != "--remove" || !int.TryParse(args[2], out int parent) || !new[] {"0","1"}.Contains(args[3]) || !new[] {"0","1"}.Contains(args[4])) throw new IOException("卸载参数无效");
        var dir = Path.GetFullPath(args[1]);
        if (!InstallFiles.Same(Path.GetDirectoryName(Application.ExecutablePath), Path.GetTempPath()) || !Path.GetFileName(Application.ExecutablePath).StartsWith("MeltaToUninstall-")) throw new IOException("卸载程序位置无效");
        // Requires the parent pid to be Uninstall.exe in dir and waits up to 15 s for it to exit.
        // If no process with that id is running, GetProcessById throws ArgumentException and both
        // checks are skipped.
        try { using (var originalUninstaller = Process.GetProcessById(parent)) { if (!InstallFiles.Same(Path.DirectorySeparatorChar == '/' ? InstallFiles.Image(parent) : originalUninstaller.MainModule.FileName, Path.Combine(dir, "Uninstall.exe"))) throw new IOException("卸载来源不匹配"); if (!InstallFiles.Exited(originalUninstaller, 15000)) throw new IOException("请关闭原卸载窗口"); } } catch (ArgumentException) { }
        if (!InstallFiles.Installed(dir)) throw new IOException("安装记录无效");
        InstallFiles.RequestExit(""); WaitForInstalledProcesses(dir);
        // The mutex is held across every removal step and released in finally.
        using (var assistantMutex = new Mutex(false, @"Local\GarsaNia.Assistant")) {
            if (!InstallFiles.Acquire(assistantMutex)) throw new IOException("请先从右下角托盘退出助手，再卸载");
            try {
                // Game cleanup runs first, so an open game process stops the uninstall before any
                // program file, shortcut or registry entry is touched.
                if (args[4] == "1") RemoveFromGames(GameFolders(dir));
                var target = Path.Combine(dir, "ValsaVio.exe");
                RemoveShortcuts(Environment.GetFolderPath(Environment.SpecialFolder.Programs), target);
                RemoveShortcuts(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), target);
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) {
                    var value = run == null ? null : run.GetValue("GarsaNiaAssistant") as string;
                    // The Run value is removed only when it starts with the quoted target path, so
                    // an entry pointing to another program stays.
                    if (value != null && value.StartsWith("\"" + target + "\"", StringComparison.OrdinalIgnoreCase)) run.DeleteValue("GarsaNiaAssistant", false);
                }
                RemoveOwned(dir, args[3] == "1");
                // retained is true when RemoveOwned left anything behind, such as kept data or
                // unrelated files; the root is deleted only when it is empty.
                bool retained = Directory.GetFileSystemEntries(dir).Length > 0;
                if (!retained) RetryLocked(() => Directory.Delete(dir));
                // The Uninstall key is removed only when its InstallLocation matches dir; the open
                // handle is closed before the tree is deleted.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarsaNiaAssistant")) if (key != null && InstallFiles.Same((string)key.GetValue("InstallLocation"), dir)) { key.Close(); Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarsaNiaAssistant", false); }
                MessageBox.Show("助手及专用运行环境已卸载。\n" + (args[3] == "1" ? "助手数据已删除。" : "助手数据已保留在：" + Path.Combine(dir, "data")) + "\n" + (args[4] == "1" ? "已配置游戏中的咕咕赚钱助手插件和数据已删除。" : "游戏内插件和数据已保留。") + (retained ? "\n安装目录仍有保留的文件：" + dir : ""), "卸载完成");
            } finally { assistantMutex.ReleaseMutex(); }
        }
        } catch (Exception exception) { MessageBox.Show("卸载未完成：" + exception.Message, "咕咕赚钱助手同步器"); Environment.ExitCode = 1; }
        finally { CleanupSelf(); }
    }

    /// <summary>
    /// Builds each scenario inside one uniquely named temp folder and throws on the first unmet
    /// expectation; the folder is deleted in finally whatever the outcome.
    /// </summary>
    static void Test(string output) {
        var root = Path.Combine(Path.GetTempPath(), "meltato-uninstall-v2-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try {
            // Flat layout: marker and manifest sit directly in root, and keep.txt is unlisted, so
            // it must survive.
            File.WriteAllLines(Path.Combine(root, "meltato-install.txt"), new[] { "GarsaNia.Assistant.Install.v2", "ValsaVio.exe" });
            File.WriteAllLines(Path.Combine(root, "meltato-owned-files.txt"), new[] { "ValsaVio.exe", "coreclr.dll" });
            File.WriteAllText(Path.Combine(root, "ValsaVio.exe"), "test"); File.WriteAllText(Path.Combine(root, "coreclr.dll"), "test"); File.WriteAllText(Path.Combine(root, "keep.txt"), "user");
            Directory.CreateDirectory(Path.Combine(root, "data")); File.WriteAllText(Path.Combine(root, "data", "pending.lua"), "user");
            RemoveOwned(root, true);
            if (File.Exists(Path.Combine(root, "coreclr.dll")) || Directory.Exists(Path.Combine(root, "data")) || !File.Exists(Path.Combine(root, "keep.txt"))) throw new Exception("cleanup scope");

            File.WriteAllLines(Path.Combine(root, "meltato-install.txt"), new[] { "GarsaNia.Assistant.Install.v2", "ValsaVio.exe" });
            // A manifest that points outside root must make RemoveOwned throw IOException.
            File.WriteAllLines(Path.Combine(root, "meltato-owned-files.txt"), new[] { @"..\outside.txt" });
            bool rejected = false; try { RemoveOwned(root, true); } catch (IOException) { rejected = true; } if (!rejected) throw new Exception("unsafe manifest");

            File.WriteAllLines(Path.Combine(root, "meltato-owned-files.txt"), new[] { "owned.dll" });
            File.WriteAllText(Path.Combine(root, "owned.dll"), "owned");
            Directory.CreateDirectory(Path.Combine(root, "data"));
            File.WriteAllText(Path.Combine(root, "data", "pending.lua"), "pending");
            // With removeData false, pending scans and the installed state must both survive.
            RemoveOwned(root, false);
            if (!File.Exists(Path.Combine(root, "data", "pending.lua")) || !InstallFiles.Installed(root)) throw new Exception("preserve selected data and reinstall marker");

            var game = Path.Combine(root, "mock-game");
            var addon = Path.Combine(game, "Interface", "AddOns", "MELTATO");
            Directory.CreateDirectory(addon);
            File.WriteAllText(Path.Combine(addon, "MELTATO.toc"), "owned");
            var otherAddon = Path.Combine(game, "Interface", "AddOns", "OtherAddon");
            Directory.CreateDirectory(otherAddon);
            File.WriteAllText(Path.Combine(otherAddon, "keep.lua"), "unrelated");
            var save = Path.Combine(game, "WTF", "Account", "TEST", "SavedVariables");
            Directory.CreateDirectory(save);
            File.WriteAllText(Path.Combine(save, "MELTATO.lua"), "private-ledger");
            File.WriteAllText(Path.Combine(save, "OtherAddon.lua"), "unrelated");
            RemoveFromGames(new[] { game }, false);
            if (Directory.Exists(addon) || File.Exists(Path.Combine(save, "MELTATO.lua")) || !File.Exists(Path.Combine(save, "OtherAddon.lua")) || !File.Exists(Path.Combine(otherAddon, "keep.lua"))) throw new Exception("game cleanup scope");

            var unrelatedSave = Path.Combine(game, "WTF", "Account", "SavedVariables");
            Directory.CreateDirectory(unrelatedSave);
            File.WriteAllText(Path.Combine(unrelatedSave, "keep.lua"), "unrelated");
            // An account folder without SavedVariables, a missing game folder and a second
            // identical run must all complete without throwing.
            Directory.CreateDirectory(Path.Combine(game, "WTF", "Account", "EMPTY"));
            RemoveFromGames(new[] { game, Path.Combine(root, "missing-game") }, false);
            RemoveFromGames(new[] { game }, false);
            if (!File.Exists(Path.Combine(unrelatedSave, "keep.lua")) || !File.Exists(Path.Combine(save, "OtherAddon.lua"))) throw new Exception("missing save directories must preserve unrelated files");

            // Modern layout with marker and manifest under install, listed in the manifest
            // themselves; the whole root must end up empty.
            var modernRoot = Path.Combine(root, "modern");
            Directory.CreateDirectory(Path.Combine(modernRoot, "install", "work"));
            Directory.CreateDirectory(Path.Combine(modernRoot, "runtime", "zh-Hans"));
            Directory.CreateDirectory(Path.Combine(modernRoot, "data"));
            File.WriteAllText(Path.Combine(modernRoot, "runtime", "zh-Hans", "resources.dll"), "owned");
            File.WriteAllLines(Path.Combine(modernRoot, "install", "meltato-install.txt"), new[] { "GarsaNia.Assistant.Install.v2", "ValsaVio.exe" });
            File.WriteAllLines(Path.Combine(modernRoot, "install", "meltato-owned-files.txt"), new[] { @"runtime\zh-Hans\resources.dll", @"install\meltato-install.txt", @"install\meltato-owned-files.txt" });
            File.WriteAllText(Path.Combine(modernRoot, "install", "installation-event.json"), "{}");
            RemoveOwned(modernRoot, true);
            if (Directory.GetFileSystemEntries(modernRoot).Length != 0) throw new Exception("modern layout cleanup");

            var retainedRoot = Path.Combine(root, "retained");
            Directory.CreateDirectory(Path.Combine(retainedRoot, "install"));
            Directory.CreateDirectory(Path.Combine(retainedRoot, "data"));
            File.WriteAllLines(Path.Combine(retainedRoot, "install", "meltato-install.txt"), new[] { "GarsaNia.Assistant.Install.v2", "ValsaVio.exe" });
            File.WriteAllLines(Path.Combine(retainedRoot, "install", "meltato-owned-files.txt"), new[] { @"install\meltato-install.txt", @"install\meltato-owned-files.txt" });
            File.WriteAllText(Path.Combine(retainedRoot, "install", "installation-event.json"), "{}");
            File.WriteAllText(Path.Combine(retainedRoot, "install", "keep.txt"), "unrelated");
            File.WriteAllText(Path.Combine(retainedRoot, "data", "pending.lua"), "pending");
            RemoveOwned(retainedRoot, false);
            if (File.Exists(Path.Combine(retainedRoot, "install", "installation-event.json")) || !File.Exists(Path.Combine(retainedRoot, "data", "pending.lua")) || !File.Exists(Path.Combine(retainedRoot, "install", "keep.txt")) || !InstallFiles.Installed(retainedRoot)) throw new Exception("installation event cleanup preserves pending scans and unrelated files");

            var longRoot = Path.Combine(root, "long-path");
            // Seven 45-character segments push the file path past 260 characters.
            var longFolder = longRoot; for (int index = 0; index < 7; index++) longFolder = Path.Combine(longFolder, new string('x', 45));
            Directory.CreateDirectory(longFolder); var longFile = Path.Combine(longFolder, "sample.txt");
            File.WriteAllText(longFile, "long");
            if (longFile.Length <= 260 || InstallFiles.Digest(longFile).Length != 64) throw new Exception("long path read");
            InstallFiles.DeleteTree(longRoot); if (Directory.Exists(longRoot)) throw new Exception("long path delete");

            var inheritedFolder = Path.Combine(root, "inherited-working-directory");
            Directory.CreateDirectory(inheritedFolder);
            Environment.CurrentDirectory = inheritedFolder;
            DetachWorkingDirectory();
            Directory.Delete(inheritedFolder);
            if (Directory.Exists(inheritedFolder) || !InstallFiles.Same(Environment.CurrentDirectory, Path.GetTempPath())) throw new Exception("uninstaller retains installation working directory");

            var locked = Path.Combine(root, "briefly-locked.dll");
            File.WriteAllText(locked, "test");
            // The locker thread holds the file under FileShare.None for 350 ms, so RetryLocked
            // must succeed only after the lock is released.
            var ready = new ManualResetEvent(false);
            var lockerThread = new Thread(() => {
                using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None)) { ready.Set(); Thread.Sleep(350); }
            });
            lockerThread.Start(); ready.WaitOne();
            RetryLocked(() => { using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } File.Delete(locked); }, 5000);
            lockerThread.Join();
            ready.Dispose();
            if (File.Exists(locked)) throw new Exception("temporary lock retry");

            var persistent = Path.Combine(root, "persistent-lock.dll");
            File.WriteAllText(persistent, "keep");
            bool exposed = false;
            // The lock here lasts the whole 150 ms window, so the IOException must reach the
            // caller and the file must remain.
            using (var _ = new FileStream(persistent, FileMode.Open, FileAccess.Read, FileShare.None)) {
                try { RetryLocked(() => { using (new FileStream(persistent, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } File.Delete(persistent); }, 150); }
                catch (IOException) { exposed = true; }
            }
            if (!exposed || !File.Exists(persistent)) throw new Exception("persistent lock must preserve file");

            File.WriteAllText(output, "PASS missing account saves, non-account folders and repeated uninstall\nPASS detached inherited installation working directory\nPASS retry temporary file lock\nPASS persistent lock preserves file\nPASS installation event removed with and without data removal\nPASS paths longer than 260 characters\nPASS grouped runtime and metadata cleanup\nPASS optional game cleanup preserves other addons and saves\nPASS reject malicious ownership manifest\nPASS retain data when unchecked\nPASS remove private runtime and assistant data\nPASS preserve unrelated files\nPASS no recursive removal of install root\n");
        } finally { InstallFiles.DeleteTree(root); }
    }
}
