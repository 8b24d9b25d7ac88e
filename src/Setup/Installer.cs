/*
 * Installs the program into a chosen folder, updates an existing installation, or turns an old
 * standalone executable into a folder installation; it can also run a built-in self-test or save a
 * preview image of its window. Main reads the embedded manifest and, for a silent update, connects
 * a named pipe. It then runs SetupForm, whose Install method checks the folder, stops any running
 * instance, stages the runtime and uninstaller, writes ownership metadata, and commits files with
 * a rollback copy. Install then registers the uninstall entry, autostart and shortcuts and
 * launches the new program. Manifest and updateReport are process-wide state that Main sets before
 * any form is built. Status lines reach the pipe through Report.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Installer
{
    /// <summary>
    /// Trimmed lines of the embedded "manifest" resource. Main fills this before any form exists,
    /// and Register reads index 2 as the displayed version, so the resource needs at least three
    /// lines.
    /// </summary>
    private static string[] Manifest;
    /// <summary>
    /// Writer onto the silent-update pipe, or onto a memory stream during the self-test. It is null
    /// in a normal run, which makes Report do nothing.
    /// </summary>
    private static StreamWriter updateReport;

    /// <summary>
    /// Sends each message as exactly one line. Carriage returns are dropped and each newline
    /// becomes a literal backslash-n, so "A\nB" arrives as the single line "A\\nB" and the reader
    /// can split on real line breaks.
    /// </summary>
    private static void Report(string text)
    {
        if (updateReport != null)
        {
            // An IOException from a closed pipe is swallowed so that a reader going away does not
            // abort the installation.
            try { updateReport.WriteLine(text.Replace("\r", "").Replace("\n", "\\n")); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// GetManifestResourceStream returns null when no resource has that name. Callers hand the
    /// result straight to a reader or a copy, so a missing resource surfaces as an exception there.
    /// </summary>
    private static Stream Resource(string name)
    { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }
    /// <summary>
    /// File.Create creates or truncates the target, and the whole resource is copied in. The
    /// target's directory must already exist.
    /// </summary>
    private static void ExtractResource(string name, string path)
    {
        using (var resource = Resource(name))
        using (var target = File.Create(path)) resource.CopyTo(target);
    }

    /// <summary>
    /// Drives the WScript.Shell COM object through late binding, which is why the caller's thread
    /// must be STA. The working directory is set to the target's folder so the launched program
    /// starts in its install root. Save writes over any existing shortcut with the same name.
    /// </summary>
    private static void Shortcut(string target, string folder)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        string shortcutPath = Path.Combine(folder, "咕咕赚钱助手.lnk");

        // 兼容旧版：若存在 咕咕赚钱助手.lnk 但指向同步器，删除旧快捷方式
        if (File.Exists(shortcutPath))
        {
            // Opening the existing link only reads its properties. Nothing is written back because
            // Save is not called on it.
            dynamic link = shell.CreateShortcut(shortcutPath);
            if (InstallFiles.Same((string)link.TargetPath, target)) File.Delete(shortcutPath);
        }

        // This file name differs from the one checked above. That is why the older link is handled
        // separately rather than simply overwritten.
        dynamic shortcut = shell.CreateShortcut(Path.Combine(folder, "咕咕赚钱助手同步器.lnk"));
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = Path.GetDirectoryName(target);
        shortcut.Save();
    }

    /// <summary>
    /// Writes a per-user entry under HKCU, so no elevation is needed. CreateSubKey opens the key if
    /// it already exists, so a reinstall overwrites the same values instead of adding a second
    /// entry. The uninstall command is quoted so that install paths containing spaces still work.
    /// </summary>
    private static void Register(string root)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarsaNiaAssistant"))
        {
            key.SetValue("DisplayName", "咕咕赚钱助手同步器");
            key.SetValue("DisplayVersion", Manifest[2]);
            key.SetValue("Publisher", "GarsaNia");
            key.SetValue("InstallLocation", root);
            key.SetValue("DisplayIcon", Path.Combine(root, "ValsaVio.exe"));
            key.SetValue("UninstallString",
                "\"" + Path.Combine(root, "Uninstall.exe") + "\"");
            // NoModify and NoRepair are written as DWORD 1, which leaves only the uninstall action
            // in the system's program list.
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
        }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        InstallFiles.ConfigurePaths();
        Application.EnableVisualStyles();
        // In self-test mode, UI-thread exceptions propagate to the catch below instead of raising
        // the default error dialog. The test therefore writes a failure file rather than waiting
        // on a dialog nobody sees.
        if (args.Length > 0 && args[0] == "--self-test")
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        using (var reader = new StreamReader(Resource("manifest")))
            Manifest = reader.ReadToEnd().Trim().Split('\n').Select(x => x.Trim()).ToArray();
        if (args.Length == 2 && args[0] == "--self-test")
        {
            try { SelfTest(args[1]); }
            catch (Exception error) { File.WriteAllText(args[1], error.ToString()); Environment.ExitCode = 1; }
            return;
        }

        // The silent form needs exactly four arguments: mode, process id, old executable path and
        // pipe name. Below they are repacked into the three-argument --apply-update form that
        // SetupForm parses.
        bool silentUpdate = args.Length == 4 && args[0] == "--apply-update-silent";
        if (silentUpdate)
        {
            try
            {
                // Only pipe names with the expected prefix are used. Any failure here, including
                // the 10-second connect timeout, exits with code 1 without showing a window,
                // because there is no channel to report the error on.
                if (!args[3].StartsWith("GarsaNia.Install.")) throw new IOException("更新连接参数无效");
                var pipe = new NamedPipeClientStream(".", args[3], PipeDirection.Out);
                pipe.Connect(10000);
                // AutoFlush pushes every Report line through the pipe at once, so the listener
                // sees progress as it happens rather than when the writer is disposed.
                updateReport = new StreamWriter(pipe) { AutoFlush = true };
            }
            catch { Environment.ExitCode = 1; return; }
        }
        using (var form = new SetupForm(silentUpdate
            ? new[] { "--apply-update", args[1], args[2] } : args, silentUpdate))
        {
            // Shows the form once, pumps pending messages so it paints, and saves a bitmap of the
            // whole window to the given path. It returns without entering the message loop, so no
            // installation runs.
            if (args.Length == 2 && args[0] == "--preview")
            {
                form.Show();
                Application.DoEvents();
                using (var image = new Bitmap(form.Width, form.Height))
                {
                    // With '/' as the separator, the picture is copied from the screen at the
                    // form's location, so the window must be visible and not covered at that
                    // moment.
                    if (Path.DirectorySeparatorChar == '/') { form.Refresh(); using (var graphics = Graphics.FromImage(image)) graphics.CopyFromScreen(form.Location, Point.Empty, form.Size); } // Mono's DrawToBitmap paints no child controls
                    else form.DrawToBitmap(image, new Rectangle(0, 0, form.Width, form.Height));
                    image.Save(args[1]);
                }
                return;
            }
            // Blocks until the form closes. Install closes it after success or after a reported
            // silent failure, and the pipe writer is disposed only afterwards so the final SUCCESS
            // or ERROR line is already sent.
            Application.Run(form);
            if (updateReport != null) updateReport.Dispose();
        }
    }

    /// <summary>
    /// Rejects blank, relative or space-padded input, then resolves the full path and rejects a
    /// drive root. For example "E:\" resolves to itself, equals its own root and is refused.
    /// Trailing backslashes are stripped, so "D:\Apps\Tool\" comes back as "D:\Apps\Tool".
    /// </summary>
    private static string Selected(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) ||
            !Path.IsPathRooted(folder) || folder.Trim() != folder)
            throw new IOException("请选择完整的安装目录");
        string full = Path.GetFullPath(folder);
        InstallFiles.NoLinks(full);
        if (InstallFiles.Same(full, Path.GetPathRoot(full)))
            throw new IOException("请选择专用子目录，例如 E:\\GarsaNia");
        return full.TrimEnd('\\');
    }

    /// <summary>
    /// Accepts three cases: a folder whose marker starts with one of the two known tags, a missing
    /// folder, or an empty folder. A non-empty folder without a marker is refused. So is a folder
    /// that is not recognised as installed but already has a data subfolder, so foreign data is not
    /// adopted.
    /// </summary>
    private static void ValidateFolder(string root)
    {
        string marker = InstallFiles.MarkerPath(root);
        if (File.Exists(marker))
        {
            string tag = File.ReadLines(marker).FirstOrDefault();
            if (tag != "GarsaNia.Assistant.Install.v2" && tag != "GarsaNia.Assistant.Install.v1")
                throw new IOException("安装目录标记无效");
        }
        else if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length > 0)
            throw new IOException("请选择空文件夹，避免覆盖其他文件。");
        if (!InstallFiles.Installed(root) && Directory.Exists(Path.Combine(root, "data")))
            throw new IOException("此目录已有 data 文件夹，请选择新的安装目录。");
    }

    /// <summary>
    /// Extracts each file entry into the stage and skips directory entries ending in '/'. Forward
    /// slashes become the platform separator, and each name goes through Child, which throws
    /// IOException for a name that climbs out of the base folder. ExtractToFile is called without
    /// overwrite, so a repeated entry name fails. Afterwards the root launcher, runtime\coreclr.dll
    /// and the runtime copy of the launcher must all exist.
    /// </summary>
    private static void Unpack(string zip, string stage)
    {
        using (var archive = ZipFile.OpenRead(zip))
            foreach (var entry in archive.Entries)
                if (!entry.FullName.EndsWith("/"))
                {
                    string target = InstallFiles.Child(stage,
                        entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target);
                }
        if (!File.Exists(Path.Combine(stage, "ValsaVio.exe")) ||
            !File.Exists(Path.Combine(stage, "runtime", "coreclr.dll")) ||
            !File.Exists(Path.Combine(stage, "runtime", "ValsaVio.exe")))
            throw new IOException("安装包缺少程序或专用运行环境");
    }

    /// <summary>
    /// Works in three phases. First, every affected name (staged names plus obsolete ones) that
    /// already exists in root is copied into rollback. Next, staged files replace or are moved onto
    /// their destinations, and obsolete names not being reinstalled are deleted. If anything
    /// throws, deleted and replaced files are copied back from rollback, newly added files are
    /// removed, and the error is rethrown. Files listed in neither set are never touched.
    /// </summary>
    private static void Commit(string root, string stage, string rollback,
        string[] obsolete = null, Action<string> report = null)
    {
        var deleted = new List<string>();
        var replaced = new List<string>();
        var added = new List<string>();
        // Walk yields full paths under the stage. Cutting off the stage path plus one separator
        // turns "stage\runtime\x.dll" into the relative name "runtime\x.dll".
        var files = new List<string>(); InstallFiles.Walk(stage, p => files.Add(p));
        var names = files.Select(p => p.Substring(stage.Length + 1)).ToArray();
        // Obsolete names are included in the backup so that files deleted later can be restored
        // from rollback.
        var affected = names.Concat(obsolete ?? new string[0]).Distinct().ToArray();
        // The backup step counts every affected name. The install step below counts staged names
        // plus all obsolete names, including obsolete names that are skipped because they are
        // being reinstalled, so both bars reach their totals.
        var rollbackProgress = new OperationProgress("准备替换文件",
            affected.Length, report, true);
        foreach (var name in affected)
        {
            string existing = InstallFiles.Child(root, name);
            if (File.Exists(existing))
            {
                string save = InstallFiles.Child(rollback, name);
                Directory.CreateDirectory(Path.GetDirectoryName(save));
                // The file is copied rather than moved, so the live installation stays complete
                // until the replace step. File.Copy fails if the rollback file already exists,
                // which is why each run passes in a fresh rollback folder.
                File.Copy(existing, save);
            }
            rollbackProgress.Advance(1);
        }
        var commitProgress = new OperationProgress("安装程序文件",
            names.Length + (obsolete ?? new string[0]).Length, report, true);
        try
        {
        foreach (var name in names)
        {
            string destination = InstallFiles.Child(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            if (File.Exists(destination))
            {
                // File.Replace moves the staged file over the destination and removes it from the
                // stage. No backup name is passed because the rollback copy already holds the old
                // content.
                File.Replace(InstallFiles.Child(stage, name), destination, null);
                replaced.Add(name);
            }
            else
            {
                File.Move(InstallFiles.Child(stage, name), destination);
                added.Add(name);
            }
            commitProgress.Advance(1);
        }
        foreach (var name in obsolete ?? new string[0])
        {
            // An obsolete name that is also staged has just been overwritten with the new file, so
            // it must not be deleted. The comparison ignores case, as Windows file names do.
            if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                string destination = InstallFiles.Child(root, name);
                if (File.Exists(destination)) { File.Delete(destination); deleted.Add(name); }
            }
            commitProgress.Advance(1);
        }
        }
        catch
        {
            // Only names whose step completed appear in deleted, replaced or added. Files the
            // failed step never reached keep whatever content they have. Deleted files are
            // restored first, recreating their folders, then replaced files, then additions are
            // removed.
            foreach (var name in deleted)
            {
                string destination = InstallFiles.Child(root, name);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(InstallFiles.Child(rollback, name), destination, true);
            }
            foreach (var name in replaced)
                File.Copy(InstallFiles.Child(rollback, name),
                    InstallFiles.Child(root, name), true);
            foreach (var name in added) File.Delete(InstallFiles.Child(root, name));
            // A bare rethrow preserves the original error for the caller's message. An exception
            // thrown during the restore would replace it instead.
            throw;
        }
    }

    /// <summary>
    /// Returns the relative names this installation owns. The owned-files list is used if present.
    /// Otherwise a marker becomes a fixed list: the launcher named on its second line, that
    /// launcher's ".previous" copy, the uninstaller, and the marker itself. With neither file the
    /// list is empty. Any name resolving inside the data folder is refused, so deleting obsolete
    /// files can never reach user data.
    /// </summary>
    private static string[] ReadOwned(string root)
    {
        string manifest = InstallFiles.OwnedPath(root);
        string marker = InstallFiles.MarkerPath(root);
        string[] names;
        if (File.Exists(manifest)) names = File.ReadAllLines(manifest);
        else if (File.Exists(marker))
        {
            var legacy = File.ReadAllLines(marker);
            // Because && binds tighter than ||, the marker is rejected unless it has two lines, or
            // three lines ending in the observation tag. Line two must also be a bare file name:
            // "bin\tool.exe" fails, because GetFileName gives "tool.exe".
            if (legacy.Length != 2 && (legacy.Length != 3 || legacy[2] != "InstallObserved.v1") || Path.GetFileName(legacy[1]) != legacy[1])
                throw new IOException("安装记录无效");
            // Substring removes the full root plus one separator to get the marker's relative
            // name. This works because MarkerPath returns a path beneath the root.
            names = new[] { legacy[1], legacy[1] + ".previous", "Uninstall.exe",
                marker.Substring(InstallFiles.Full(root).Length + 1) };
        }
        else names = new string[0];
        foreach (string name in names)
        {
            string full = InstallFiles.Child(root, name);
            // The separator is appended before comparing, so a root-level file literally named
            // "data" passes, while anything under "data\" is refused.
            if (full.StartsWith(InstallFiles.Child(root, "data") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("安装文件清单包含用户数据");
        }
        return names;
    }

    /// <summary>
    /// Writes both metadata files into stage\install before the commit. The new marker keeps the
    /// observation tag when there is no marker yet or the existing marker already has it, so an old
    /// untagged install stays untagged. The owned list is every staged file plus the list itself.
    /// Any of those names that already exists in root but was not owned before stops the run with
    /// an error.
    /// </summary>
    private static void PrepareMetadata(string root, string stage)
    {
        Directory.CreateDirectory(InstallFiles.Child(stage, "install"));
        string marker = InstallFiles.MarkerPath(root);
        bool observe = !File.Exists(marker) ||
            File.ReadAllLines(marker).Contains("InstallObserved.v1");
        // The marker goes under the stage at the same relative path that MarkerPath uses; the
        // self-test reads it back through MarkerPath(stage).
        File.WriteAllLines(InstallFiles.Child(stage, "install\\meltato-install.txt"),
            observe
                ? new[] { "GarsaNia.Assistant.Install.v2", "ValsaVio.exe", "InstallObserved.v1" }
                : new[] { "GarsaNia.Assistant.Install.v2", "ValsaVio.exe" });
        var names = new List<string>();
        InstallFiles.Walk(stage, p => names.Add(p.Substring(stage.Length + 1)));
        // The owned list does not exist yet when Walk runs, so its own name is added by hand.
        // Distinct drops the duplicate if an earlier copy was already in the stage.
        names.Add(Path.Combine("install", "meltato-owned-files.txt"));
        // The set ignores case, so a previously owned "Runtime\X.dll" matches a staged
        // "runtime\x.dll" and is not flagged as foreign.
        var previous = new HashSet<string>(ReadOwned(root), StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
            if (File.Exists(InstallFiles.Child(root, name)) && !previous.Contains(name))
                throw new IOException("目录中存在非助手文件，请选择其他目录：" + name);
        File.WriteAllLines(InstallFiles.Child(stage, @"install\meltato-owned-files.txt"),
            names.Distinct().ToArray());
    }

    /// <summary>
    /// For each formerly owned file, climbs from its folder toward the root and deletes folders
    /// that are now empty. It stops at the root, at a folder that no longer exists, or at the first
    /// folder that still has entries. For example, an emptied "fr\resources.dll" removes "fr" but
    /// never the root.
    /// </summary>
    private static void RemoveEmptyOwnedFolders(string root, string[] names)
    {
        foreach (string name in names)
        {
            string parent = Path.GetDirectoryName(InstallFiles.Child(root, name));
            while (!InstallFiles.Same(parent, root) && Directory.Exists(parent) &&
                Directory.GetFileSystemEntries(parent).Length == 0)
            {
                Directory.Delete(parent);
                parent = Path.GetDirectoryName(parent);
            }
        }
    }

    /// <summary>
    /// Runs in-process checks and writes the PASS list to the output file only if no check throws.
    /// The first failing check throws, and Main writes that exception to the same file. Temp
    /// folders, registry keys and kernel-object names carry fresh GUIDs so runs do not collide, and
    /// the temp tree is deleted in finally. The full-package check runs only when its environment
    /// variable is set; the split-runtime checks open a runtime package named by another variable.
    /// </summary>
    private static void SelfTest(string output)
    {
        // Defaults for a plain install: the desktop shortcut is ticked and the folder box is
        // editable.
        using (var defaults = new SetupForm(new string[0]))
            if (!defaults.DesktopShortcut.Checked || defaults.Folder.ReadOnly)
                throw new Exception("installer defaults");
        using (var quickReport = new MemoryStream())
        {
            // Report output goes into memory so the silent form's failure line can be searched
            // afterwards.
            updateReport = new StreamWriter(quickReport) { AutoFlush = true };
            // The launcher sits in a folder that does not exist, so it has no marker and counts as
            // a portable upgrade. Being silent, the form starts Install on Shown, hits the
            // portable-upgrade refusal, reports an ERROR line and closes. The loop allows three
            // seconds for that.
            using (var quick = new SetupForm(new[] { "--apply-update", "0",
                Path.Combine(Path.GetTempPath(), "meltato-missing-" + Guid.NewGuid().ToString("N"), "ValsaVio.exe") }, true))
            {
                quick.Show();
                var stopwatch = Stopwatch.StartNew();
                while (!quick.IsDisposed && stopwatch.ElapsedMilliseconds < 3000)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                if (!quick.IsDisposed ||
                    !Encoding.UTF8.GetString(quickReport.ToArray()).Contains("ERROR\t"))
                    throw new Exception("silent invalid installation must report failure instead of opening a hidden directory chooser");
            }
            updateReport = null;
            // Install set exit code 1 for this expected failure. It is reset so a passing
            // self-test still exits with 0.
            Environment.ExitCode = 0;
        }

        {
            // Seven nested 45-character folders under the temp path push the test file past 260
            // characters, so DeleteTree has to handle long paths.
            string longRoot = Path.Combine(Path.GetTempPath(), "meltato-long-install-" + Guid.NewGuid().ToString("N"));
            try
            {
                string nested = longRoot;
                for (int level = 0; level < 7; level++)
                    nested = Path.Combine(nested, new string('a', 45));
                Directory.CreateDirectory(nested);
                File.WriteAllText(Path.Combine(nested, "test.txt"), "test");
                InstallFiles.DeleteTree(longRoot);
                if (Directory.Exists(longRoot)) throw new Exception("long path cleanup");
            }
            finally { if (Directory.Exists(longRoot)) InstallFiles.DeleteTree(longRoot); }
        }
        string suffix = ".Test." + Guid.NewGuid().ToString("N");
        using (var started = new ManualResetEvent(false))
        {
            // This thread acts as a running instance: it holds a suffixed mutex and waits up to
            // ten seconds on the matching stop event. The check expects RequestExit with the same
            // suffix to set that event, so the thread releases the mutex and ends within two
            // seconds.
            var instanceThread = new Thread(() =>
            {
                using (var instance = new Mutex(false, @"Local\GarsaNia.Assistant" + suffix))
                using (var stopRequest = new EventWaitHandle(false, EventResetMode.AutoReset,
                    @"Local\GarsaNia.Assistant.Stop" + suffix))
                {
                    instance.WaitOne(); started.Set();
                    stopRequest.WaitOne(10000); instance.ReleaseMutex();
                }
            });
            instanceThread.Start();
            if (!started.WaitOne(5000)) throw new Exception("test instance did not start");
            InstallFiles.RequestExit(suffix);
            if (!instanceThread.Join(2000)) throw new Exception("graceful installer handoff");
        }
        // A standalone executable in the temp folder has no marker beside it. The form must stay
        // editable and propose a fixed-name subfolder next to it.
        using (var portable = new SetupForm(new[] { "--apply-update", "0",
            Path.Combine(Path.GetTempPath(), "portable-old.exe") }))
            if (portable.Folder.ReadOnly || !portable.Folder.Text.EndsWith("GarsaNia"))
                throw new Exception("portable upgrade must choose a dedicated directory");
        string temp = Path.Combine(Path.GetTempPath(),
            "meltato-setup-v2-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            // Fixture for an install whose marker lacks the observation tag and has no owned list.
            string legacy = Path.Combine(temp, "legacy-ui");
            Directory.CreateDirectory(legacy);
            File.WriteAllLines(Path.Combine(legacy, "meltato-install.txt"),
                new[] { "GarsaNia.Assistant.Install.v2", "ValsaVio.exe" });
            File.WriteAllText(Path.Combine(legacy, "ValsaVio.exe"), "fixture");
            string trackedNew = Path.Combine(temp, "tracked-new");
            string trackedFirst = Path.Combine(temp, "tracked-first-stage");
            // First install into an unmarked folder: the staged marker must carry the observation
            // tag, and no separate event file may appear.
            PrepareMetadata(trackedNew, trackedFirst);
            if (!File.ReadAllLines(InstallFiles.MarkerPath(trackedFirst))
                .Contains("InstallObserved.v1") ||
                File.Exists(Path.Combine(trackedFirst, "install", "installation-event.json")))
                throw new Exception("new install uses existing marker only");
            // Copying the stage into place mimics a committed install, so the next PrepareMetadata
            // sees an existing tagged marker and must keep the tag.
            InstallFiles.CopyTree(trackedFirst, trackedNew);
            string trackedUpgrade = Path.Combine(temp, "tracked-upgrade-stage");
            PrepareMetadata(trackedNew, trackedUpgrade);
            if (!File.ReadAllLines(InstallFiles.MarkerPath(trackedUpgrade))
                .Contains("InstallObserved.v1"))
                throw new Exception("upgrade preserves installation observation");
            string legacyStats = Path.Combine(temp, "legacy-statistics-stage");
            PrepareMetadata(legacy, legacyStats);
            if (File.ReadAllLines(InstallFiles.MarkerPath(legacyStats))
                .Contains("InstallObserved.v1"))
                throw new Exception("legacy upgrade must not fabricate new installation");
            // With the owned list deleted, ReadOwned falls back to the three-line marker and must
            // still list the launcher.
            File.Delete(InstallFiles.OwnedPath(trackedNew));
            if (!ReadOwned(trackedNew).Contains("ValsaVio.exe"))
                throw new Exception("extended marker fallback remains readable");
            // Update arguments against the legacy fixture: the form must hide the folder box and
            // shrink to 300 pixels high. It runs for about 100 ms and is then closed.
            using (var quickProgress = new SetupForm(new[]
                { "--apply-update", "-1", Path.Combine(legacy, "ValsaVio.exe") }))
            {
                quickProgress.Show();
                if (quickProgress.Folder.Visible || quickProgress.ClientSize.Height != 300)
                    throw new Exception("legacy updater must not display directory confirmation");
                var stopwatch = Stopwatch.StartNew();
                while (stopwatch.ElapsedMilliseconds < 100)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                quickProgress.Close();
            }
            bool rejected = false;
            // Child must throw IOException for a name that climbs out of the base folder.
            try { InstallFiles.Child(temp, @"..\outside"); } catch (IOException) { rejected = true; }
            if (!rejected) throw new Exception("path traversal");
            string stage = Path.Combine(temp, "stage");
            string dest = Path.Combine(temp, "dest");
            string rollback = Path.Combine(temp, "rollback");
            Directory.CreateDirectory(stage); Directory.CreateDirectory(dest);
            Directory.CreateDirectory(rollback);
            // Basic commit: "a" exists in both stage and destination, so it is replaced. "keep" is
            // not staged and must survive.
            File.WriteAllText(Path.Combine(stage, "a"), "new");
            File.WriteAllText(Path.Combine(dest, "a"), "old");
            File.WriteAllText(Path.Combine(dest, "keep"), "keep");
            Commit(dest, stage, rollback);
            if (File.ReadAllText(Path.Combine(dest, "a")) != "new" ||
                !File.Exists(Path.Combine(dest, "keep"))) throw new Exception("commit");

            // End-to-end check with a real package: unpack, add the uninstaller, write metadata
            // and commit. It then expects the runtime folder, exactly two root files (launcher and
            // uninstaller), and a launcher whose own self-test exits with 0 within a minute.
            string package = Environment.GetEnvironmentVariable("MELTATO_TEST_INSTALL_PACKAGE");
            if (!string.IsNullOrEmpty(package))
            {
                string unpacked = Path.Combine(temp, "full-stage");
                Directory.CreateDirectory(unpacked);
                Unpack(package, unpacked);
                string installRoot = Path.Combine(temp, "full-dest");
                Directory.CreateDirectory(installRoot);
                ExtractResource("uninstaller", Path.Combine(unpacked, "Uninstall.exe"));
                PrepareMetadata(installRoot, unpacked);
                Commit(installRoot, unpacked, Path.Combine(temp, "full-backup"));
                if (!File.Exists(Path.Combine(installRoot, "runtime", "hostfxr.dll")) ||
                    Directory.GetFiles(installRoot).Length != 2)
                    throw new Exception("grouped private runtime missing");
                if (!InstallFiles.Same(InstallFiles.RootForExecutable(
                    Path.Combine(installRoot, "runtime", "ValsaVio.exe")), installRoot))
                    throw new Exception("runtime root resolution");
                string launcherResult = Path.Combine(temp, "launcher test.txt");
                using (var launch = Process.Start(new ProcessStartInfo(
                    Path.Combine(installRoot, "ValsaVio.exe"), "--self-test \"" + launcherResult + "\"")
                    { UseShellExecute = false, CreateNoWindow = true }))
                    if (!launch.WaitForExit(60000) || launch.ExitCode != 0)
                        throw new Exception("launcher forwarding");
            }
            // testResource counts each fetch of the runtime payload. Each Prepare call can then be
            // checked for whether it reused the source runtime (count unchanged) or fetched again
            // (count plus one).
            RuntimePackage split = RuntimePackage.Read(Resource("runtimeManifest"));
            string splitRoot = Path.Combine(temp, "split");
            Directory.CreateDirectory(splitRoot);
            int fetched = 0;
            Func<string, Stream> testResource = name =>
            {
                if (name != "runtimePayload") return Resource(name);
                fetched++; return File.OpenRead(Environment.GetEnvironmentVariable("MELTATO_TEST_RUNTIME_PACKAGE"));
            };
            Action<string, string> prepareSplit = (source, destination) =>
            {
                Directory.CreateDirectory(destination);
                // Prepare runs on a pool thread and is waited synchronously, so its continuations
                // do not need this thread's synchronization context.
                Task.Run(() => split.Prepare(source, destination, Path.Combine(
                    temp, "split.zip"), testResource, _ => { })).GetAwaiter().GetResult();
            };
            // Expected counts: empty source fetches (1); intact copy reuses (still 1); one
            // corrupted file fetches again (2); one missing file fetches again (3).
            prepareSplit(splitRoot, Path.Combine(temp, "fresh"));
            if (fetched != 1) throw new Exception("fresh runtime required");
            prepareSplit(Path.Combine(temp, "fresh"), Path.Combine(temp, "reuse"));
            if (fetched != 1) throw new Exception("intact runtime must not download");
            string changed = split.files.Keys.First();
            File.WriteAllText(InstallFiles.Child(Path.Combine(temp, "reuse"), changed), "corrupted");
            prepareSplit(Path.Combine(temp, "reuse"), Path.Combine(temp, "repair"));
            if (fetched != 2) throw new Exception("corrupt runtime must repair");
            File.Delete(InstallFiles.Child(Path.Combine(temp, "repair"), changed));
            prepareSplit(Path.Combine(temp, "repair"), Path.Combine(temp, "missing"));
            if (fetched != 3) throw new Exception("missing runtime must repair");
            string originalHash = split.files[changed];
            // Changing one expected hash must make Matches reject an otherwise intact runtime. The
            // real hash is put back before the next check.
            split.files[changed] = new string('0', 64);
            if (split.Matches(Path.Combine(temp, "fresh"), null))
                throw new Exception("changed runtime must not reuse");
            split.files[changed] = originalHash;
            // Optional check: an older install named by an environment variable, if it matches,
            // must be reused without another fetch.
            string legacyRoot = Environment.GetEnvironmentVariable("MELTATO_TEST_LEGACY_ROOT");
            if (!string.IsNullOrEmpty(legacyRoot) && split.Matches(legacyRoot, null))
            {
                prepareSplit(legacyRoot, Path.Combine(temp, "legacy-reuse"));
                if (fetched != 3) throw new Exception("legacy installation should reuse runtime");
            }

            // Old flat layout: runtime files at the root and an "fr" resource folder, all owned,
            // plus user data. After metadata, a commit with the old names as obsolete, and folder
            // cleanup, the root must hold just the launcher and uninstaller. "fr" must be gone and
            // data\keep must remain.
            string upgrade = Path.Combine(temp, "upgrade");
            string next = Path.Combine(temp, "next");
            Directory.CreateDirectory(upgrade); Directory.CreateDirectory(next);
            Directory.CreateDirectory(Path.Combine(upgrade, "data"));
            Directory.CreateDirectory(Path.Combine(upgrade, "fr"));
            File.WriteAllText(Path.Combine(upgrade, "data", "keep"), "data");
            File.WriteAllText(Path.Combine(upgrade, "ValsaVio.exe"), "old");
            File.WriteAllText(Path.Combine(upgrade, "coreclr.dll"), "old");
            File.WriteAllText(Path.Combine(upgrade, "fr", "resources.dll"), "old");
            File.WriteAllLines(Path.Combine(upgrade, "meltato-install.txt"),
                new[] { "GarsaNia.Assistant.Install.v2", "ValsaVio.exe" });
            File.WriteAllLines(Path.Combine(upgrade, "meltato-owned-files.txt"), new[] {
                "ValsaVio.exe", "coreclr.dll", @"fr\resources.dll",
                "meltato-install.txt", "meltato-owned-files.txt" });
            File.WriteAllText(Path.Combine(next, "ValsaVio.exe"), "launcher");
            File.WriteAllText(Path.Combine(next, "Uninstall.exe"), "uninstall");
            Directory.CreateDirectory(Path.Combine(next, "runtime"));
            File.WriteAllText(Path.Combine(next, "runtime", "coreclr.dll"), "new");
            PrepareMetadata(upgrade, next);
            string[] oldOwned = ReadOwned(upgrade);
            Commit(upgrade, next, Path.Combine(temp, "upgrade-backup"), oldOwned);
            RemoveEmptyOwnedFolders(upgrade, oldOwned);
            if (Directory.GetFiles(upgrade).Length != 2 ||
                Directory.Exists(Path.Combine(upgrade, "fr")) ||
                !File.Exists(Path.Combine(upgrade, "data", "keep")))
                throw new Exception("old layout migration");

            // Migrate must move the legacy folder's contents into dest\data, keep a nested queue
            // file intact, and remove the old folder.
            string legacyData = Path.Combine(temp, "legacy");
            Directory.CreateDirectory(Path.Combine(legacyData, "queue"));
            File.WriteAllText(Path.Combine(legacyData, "settings.json"), "legacy-settings");
            File.WriteAllText(Path.Combine(legacyData, "queue", "pending.lua"), "pending");
            InstallFiles.Migrate(dest, legacyData, true, true);
            if (Directory.Exists(legacyData) ||
                File.ReadAllText(Path.Combine(dest, "data", "queue", "pending.lua")) != "pending")
                throw new Exception("migration");

            // Staging "z\bad" needs dest\z to be a folder, but dest\z is a file held open here, so
            // Commit throws IOException. Whichever order Walk gives, the rollback must leave "a"
            // holding "new" and the data untouched.
            string fail = Path.Combine(temp, "fail-stage");
            Directory.CreateDirectory(fail);
            File.WriteAllText(Path.Combine(fail, "a"), "bad");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(fail, "z")).FullName, "bad"), "bad");
            File.WriteAllText(Path.Combine(dest, "z"), "locked");
            bool locked = false;
            using (var stream = new FileStream(Path.Combine(dest, "z"), FileMode.Open, FileAccess.Read, FileShare.Read))
                try { Commit(dest, fail, Path.Combine(temp, "fail-backup")); }
                catch (IOException) { locked = true; }
            if (!locked || File.ReadAllText(Path.Combine(dest, "a")) != "new" ||
                File.ReadAllText(Path.Combine(dest, "data", "queue", "pending.lua")) != "pending")
                throw new Exception("rollback preserves data");

            // AutoStart runs against a throwaway HKCU key. Enabling must write the quoted launcher
            // followed by --tray under the fixed value name, disabling must remove that value, and
            // the key tree is deleted afterwards.
            string key = @"Software\GarsaNia\InstallerTests\" + Guid.NewGuid().ToString("N");
            try
            {
                string launcher = Path.Combine(temp, "ValsaVio.exe");
                InstallFiles.AutoStart(launcher, true, key);
                using (var run = Registry.CurrentUser.OpenSubKey(key))
                    if ((string)run.GetValue("GarsaNiaAssistant") != "\"" + launcher + "\" --tray")
                        throw new Exception("startup enable");
                InstallFiles.AutoStart(launcher, false, key);
                using (var run = Registry.CurrentUser.OpenSubKey(key))
                    if (run.GetValue("GarsaNiaAssistant") != null)
                        throw new Exception("startup disable");
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
            // Written only if no check above threw.
            File.WriteAllText(output, "PASS installer finishes cleanup before disposing controls\nPASS legacy update hides directory confirmation\nPASS silent invalid installation reports failure without hidden chooser\nPASS graceful update stop and mutex handoff\nPASS long path cleanup\nPASS old layout migration preserves data\nPASS root launcher forwards arguments\nPASS grouped layout root resolution\nPASS startup enable/disable (isolated registry key)\nPASS full private runtime package\nPASS legacy migration preserves queue and removes old directory\nPASS failure rollback preserves program and data\nPASS installer controls preserve existing startup preference\nPASS custom install path\nPASS reject path traversal\nPASS replace owned files while preserving unrelated files\n");
        }
        finally { InstallFiles.DeleteTree(temp); }
    }

    /// <summary>
    /// One dialog serves fresh installs, visible updates, silent updates and portable upgrades. The
    /// constructor picks the mode from the arguments and lays out the controls. In update modes
    /// other than a visible portable upgrade, Install starts as soon as the form is shown;
    /// otherwise the user presses the button. busy blocks closing while Install runs.
    /// </summary>
    private sealed class SetupForm : Form
    {
        internal TextBox Folder;
        internal CheckBox DesktopShortcut;
        internal CheckBox StartWithWindows;
        Button install, cancel, browse;
        Label status;
        /// <summary>
        /// updating means the first argument is --apply-update. portableUpgrade means updating with
        /// three arguments and no marker in the old executable's root. silent means the window is
        /// hidden and results go out through Report.
        /// </summary>
        bool busy, updating, portableUpgrade, silent;
        string[] args;

        /// <summary>
        /// Ignored once the form is being torn down, because Install can still report during
        /// closing. Every line is also forwarded to the update report.
        /// </summary>
        private void Status(string text)
        {
            if (IsDisposed || Disposing) return;
            status.Text = text;
            Installer.Report(text);
        }

        internal SetupForm(string[] arguments, bool silentUpdate = false)
        {
            silent = silentUpdate;
            args = arguments;
            updating = args.Length > 0 && args[0] == "--apply-update";
            // RootForExecutable maps an executable path to its install root; the self-test shows
            // that a launcher inside runtime\ maps to the folder above. With no marker there, the
            // old program is treated as a standalone executable.
            portableUpgrade = updating && args.Length == 3 &&
                !File.Exists(InstallFiles.MarkerPath(InstallFiles.RootForExecutable(args[2])));
            Text = "咕咕赚钱助手同步器安装";
            Font = new Font("Microsoft YaHei UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(650, 400); StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            // Zero opacity and no taskbar button keep the silent form invisible, while its Shown
            // event and message loop still run.
            if (silent) { Opacity = 0; ShowInTaskbar = false; }
            Label title = new Label { Text = updating ? "更新咕咕赚钱助手同步器" : "安装咕咕赚钱助手同步器",
                Left = 24, Top = 20, Width = 600, Height = 36,
                Font = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold) };
            Label subtitle = new Label { Text = "程序、专用运行环境和助手数据均保存到所选目录。", Left = 24, Top = 64,
                Width = 600, Height = 30 };
            Label folderLabel = new Label { Text = "安装位置", Left = 24, Top = 103, Width = 590, Height = 26 };
            Folder = new TextBox(); Folder.SetBounds(24, 134, 490, 30); Folder.Text = "C:\\GarsaNia";
            StartWithWindows = new CheckBox { Text = "开机自动启动", Checked = false, AutoSize = true };
            // For a fresh install, reuse the folder recorded in the uninstall entry if it still
            // holds an installation. Autostart is ticked only when the existing Run value starts
            // with the quoted launcher in that folder, such as "\"C:\X\ValsaVio.exe\" --tray" for
            // folder C:\X.
            if (!updating)
            {
                using (var uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarsaNiaAssistant"))
                {
                    var installed = uninstall == null ? null : uninstall.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrWhiteSpace(installed) && Path.IsPathRooted(installed) &&
                        InstallFiles.Installed(installed)) Folder.Text = installed;
                }
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    var value = run == null ? null : run.GetValue("GarsaNiaAssistant") as string;
                    StartWithWindows.Checked = value != null && value.StartsWith(
                        "\"" + Path.Combine(Folder.Text, "ValsaVio.exe") + "\"", StringComparison.OrdinalIgnoreCase);
                }
            }
            // Updates target the existing root. A portable upgrade instead proposes a fixed-name
            // subfolder beside the old executable, so "D:\Tools\old.exe" proposes a subfolder of
            // "D:\Tools".
            if (updating && args.Length == 3) Folder.Text = portableUpgrade
                ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[2])), "GarsaNia")
                : InstallFiles.RootForExecutable(args[2]);
            browse = new Button { Text = "浏览…" }; browse.SetBounds(528, 132, 95, 34);
            browse.Click += (s, e) =>
            {
                using (var folder = new FolderBrowserDialog()
                {
                    SelectedPath = Folder.Text,
                    Description = "选择助手专用安装目录"
                })
                    if (folder.ShowDialog(this) == DialogResult.OK) Folder.Text = folder.SelectedPath;
            };
            DesktopShortcut = new CheckBox { Text = "创建桌面快捷方式", Checked = true, AutoSize = true };
            DesktopShortcut.SetBounds(24, 183, 260, 28);
            StartWithWindows.SetBounds(300, 183, 280, 28);
            status = new Label();
            status.SetBounds(24, 227, 599, 102);
            // The note says whether the runtime payload is embedded in this executable or will be
            // downloaded when needed.
            status.Text = (typeof(Installer).Assembly.GetManifestResourceNames().Contains("runtimePayload")
                ? "离线安装包，已包含专用运行环境。" : "同步器程序已包含；仅在需要时从微软官方下载运行环境。") + "\n不会安装系统共享 .NET。游戏插件需存放在游戏目录。";
            install = new Button { Text = "安装" }; install.SetBounds(405, 350, 105, 34);
            cancel = new Button { Text = "取消" }; cancel.SetBounds(520, 350, 103, 34);
            Controls.AddRange(new Control[] { title, subtitle, folderLabel, Folder, browse,
                DesktopShortcut, StartWithWindows, status, install, cancel });
            cancel.Click += (s, e) => Close(); AcceptButton = install; CancelButton = cancel;
            // Any close attempt is cancelled while busy, whether it comes from the cancel button
            // or the window's close box.
            FormClosing += (s, e) => { if (busy) e.Cancel = true; };
            // Install is awaited inside the handler, so its continuations come back to the UI
            // thread that owns the controls.
            install.Click += async (s, e) => await Install();
            if (portableUpgrade) status.Text = "旧版将升级为安装版，请选择专用目录。\n安装完成后会迁移助手数据并移除原来的独立 EXE。";
            // A visible regular update gets a compact dark window. The folder and option controls
            // are hidden, and the install button appears only after a failure, relabelled as
            // retry.
            if (updating && !portableUpgrade && !silent)
            {
                Text = "咕咕赚钱助手同步器 · 正在更新";
                ClientSize = new Size(650, 300);
                BackColor = Color.FromArgb(16, 18, 25);
                ForeColor = Color.FromArgb(236, 238, 246);
                Folder.Visible = browse.Visible = folderLabel.Visible = false;
                DesktopShortcut.Visible = StartWithWindows.Visible = false;
                title.Text = "正在更新咕咕赚钱助手同步器";
                subtitle.Text = "沿用现有安装目录；账号、设置和待上传扫描保留。";
                status.SetBounds(24, 104, 599, 120);
                install.SetBounds(405, 250, 105, 34);
                cancel.SetBounds(520, 250, 103, 34);
                install.Visible = false;
                cancel.Text = "关闭";
            }
            // Every update except a visible portable upgrade locks the folder and starts Install
            // from Shown. A visible portable upgrade waits for the user to confirm a folder.
            if (updating)
            {
                if (!portableUpgrade || silent)
                {
                    Folder.ReadOnly = true;
                    browse.Enabled = false;
                    DesktopShortcut.Visible = false;
                    StartWithWindows.Visible = false;
                    install.Text = "更新";
                    Shown += async (s, e) =>
                    {
                        await Install();
                    };
                }
            }
        }

        /// <summary>
        /// Refreshes the status with whole seconds waited, checking at least every 250 ms until the
        /// task ends. The final await rethrows the task's exception to the caller. Elapsed time is
        /// rounded, so 1.6 seconds shows as 2.
        /// </summary>
        private async Task WaitStep(Task task, string label)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!task.IsCompleted)
            {
                Status(label + " · 已等待 " + stopwatch.Elapsed.TotalSeconds.ToString("0") + " 秒");
                await Task.WhenAny(task, Task.Delay(250));
            }
            await task;
        }

        /// <summary>
        /// Runs the whole installation on the UI thread and pushes blocking work to pool threads.
        /// failedStep names the current phase for the error message. installed becomes true once
        /// Commit succeeds, which changes the message and lets cleanup drop the rollback copy.
        /// completed means the form should close. Controls are disabled at the start and restored
        /// in finally unless the run completed.
        /// </summary>
        private async Task Install()
        {
            if (busy || IsDisposed || Disposing) return;
            busy = true;
            install.Enabled = cancel.Enabled = browse.Enabled = false;
            Folder.ReadOnly = true;
            DesktopShortcut.Enabled = StartWithWindows.Enabled = false;
            string failedStep = "检查安装目录";
            string root = "", stage = "", package = "", rollback = "";
            bool installed = false;
            bool completed = false;
            try
            {
                try
                {
                    Status("检查安装目录 · 0 / 1 项");
                    // A silent run cannot ask for a folder, so a portable upgrade fails at once.
                    if (silent && portableUpgrade) throw new IOException("此目录不是已安装版本，请运行完整安装包。");
                    // Yield lets the status label paint before the synchronous folder checks.
                    await Task.Yield();
                    root = Installer.Selected(Folder.Text);
                    Installer.ValidateFolder(root);
                    string launcher = Path.Combine(root, "ValsaVio.exe");
                    if (updating)
                    {
                        int pid;
                        // The running setup must sit inside an updates folder under the target's
                        // data folder, or under the legacy root, and the old executable must still
                        // exist.
                        if (args.Length != 3 || !int.TryParse(args[1], out pid)) throw new IOException("更新参数无效");
                        string source = Path.GetFullPath(Application.ExecutablePath);
                        string[] updateFolders = { Path.Combine(InstallFiles.RootForExecutable(args[2]), "data", "updates"),
                            Path.Combine(InstallFiles.LegacyRoot, "updates") };
                        if (!updateFolders.Any(p => source.StartsWith(InstallFiles.Full(p) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) ||
                            !File.Exists(args[2])) throw new IOException("更新来源无效");
                        failedStep = "等待旧版同步器退出";
                        Status("正在保存任务并退出旧版同步器…");
                        // WaitForUpdateTarget blocks, so it runs on the pool while WaitStep keeps
                        // the window responsive with elapsed-time status.
                        await WaitStep(Task.Run(() => InstallFiles.WaitForUpdateTarget(pid, args[2], silent)), failedStep);
                    }
                    else if (File.Exists(launcher) && MessageBox.Show(this,
                        "该目录已有助手，是否更新？现有配置和待上传记录将保留。", Text,
                        MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                    // Asks any running instance to exit, then takes the instance mutex to prove
                    // none is left. The mutex is held through all the file work, so an instance
                    // that takes the same mutex cannot start meanwhile.
                    failedStep = "保存任务并退出同步器";
                    Status("正在保存任务并退出同步器…");
                    await WaitStep(Task.Run(() => InstallFiles.RequestExit("")), "保存任务并退出同步器");
                    using (var mutex = new Mutex(false, @"Local\GarsaNia.Assistant"))
                    {
                        if (!InstallFiles.Acquire(mutex)) throw new IOException("请先从托盘退出正在运行的助手");
                        try
                        {
                            // Only a folder without a marker downloads the runtime up front, so a
                            // network failure stops the run before the install folder is created.
                            var runtime = RuntimePackage.Read(Installer.Resource("runtimeManifest"));
                            if (!File.Exists(InstallFiles.MarkerPath(root)))
                            {
                                failedStep = "下载运行环境";
                                await runtime.PreDownload(Installer.Resource, Status);
                            }
                            failedStep = "写入安装目录";
                            Directory.CreateDirectory(root);
                            string work = InstallFiles.Child(root, @"install\work");
                            Directory.CreateDirectory(work);
                            // Creating and deleting a random file proves the folder is writable
                            // before any staging begins.
                            string writeTest = InstallFiles.Child(work, "write-test-" + Guid.NewGuid().ToString("N"));
                            using (File.Create(writeTest)) { }
                            File.Delete(writeTest);
                            // One GUID names the stage, the rollback folder and the package, so a
                            // retry does not collide with leftovers from an earlier attempt.
                            string id = Guid.NewGuid().ToString("N");
                            stage = InstallFiles.Child(work, "stage-" + id);
                            rollback = InstallFiles.Child(work, "rollback-" + id);
                            package = InstallFiles.Child(work, "package-" + id + ".zip");
                            Directory.CreateDirectory(stage);
                            Directory.CreateDirectory(rollback);
                            failedStep = "准备安装包";
                            // Prepare fills the stage with program and runtime files. The
                            // self-test shows it reuses an intact installed runtime and fetches
                            // when a file is changed or missing.
                            await runtime.Prepare(root, stage, package, Installer.Resource, Status);
                            Installer.ExtractResource("uninstaller", Path.Combine(stage, "Uninstall.exe"));
                            Installer.PrepareMetadata(root, stage);
                            string[] oldOwned = Installer.ReadOwned(root);
                            Action<string> fileProgress = OperationProgress.OnContext(Status);
                            failedStep = "替换程序文件";
                            // Separate copies are captured so the background Commit sees the
                            // values as they are at this point.
                            string commitRoot = root, commitStage = stage, commitRollback = rollback;
                            await Task.Run(() => Installer.Commit(commitRoot, commitStage, commitRollback,
                                oldOwned, fileProgress));
                            // From here the program files are in place, so later failures report
                            // that installation succeeded but later steps did not.
                            installed = true;
                            Installer.RemoveEmptyOwnedFolders(root, oldOwned);
                            failedStep = "迁移旧版数据";
                            Status("正在迁移旧版数据…");
                            Directory.CreateDirectory(InstallFiles.Child(root, "data"));
                            failedStep = "注册卸载入口";
                            Status("配置卸载入口与快捷方式 · 0 / 1 项");
                            await Task.Yield();
                            Installer.Register(root);
                            // On a regular update, autostart is rewritten to the launcher only if
                            // the Run value already started the old executable or this launcher.
                            // An update therefore keeps autostart but does not add it.
                            if (updating && !portableUpgrade) using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                            {
                                var value = run == null ? null : run.GetValue("GarsaNiaAssistant") as string;
                                if (value != null && (value.StartsWith("\"" + args[2] + "\"", StringComparison.OrdinalIgnoreCase) ||
                                    value.StartsWith("\"" + launcher + "\"", StringComparison.OrdinalIgnoreCase)))
                                    InstallFiles.AutoStart(launcher, true);
                            }
                            if (updating && !portableUpgrade)
                            {
                                try
                                {
                                    // 更新时始终刷新开始菜单快捷方式
                                    Installer.Shortcut(launcher,
                                        Environment.GetFolderPath(Environment.SpecialFolder.Programs));
                                    // 桌面快捷方式：旧脚本未创建时不创建
                                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                                    if (File.Exists(Path.Combine(desktop, "咕咕赚钱助手.lnk")) ||
                                        File.Exists(Path.Combine(desktop, "咕咕赚钱助手同步器.lnk")))
                                        Installer.Shortcut(launcher, desktop);
                                }
                                catch
                                {
                                    // 快捷方式创建失败不影响更新结果
                                }
                            }
                            // Fresh installs and portable upgrades apply the user's checkbox
                            // choices. A shortcut failure is shown to the user but does not undo
                            // the installation.
                            if (!updating || portableUpgrade)
                            {
                                InstallFiles.AutoStart(launcher, StartWithWindows.Checked);
                                try
                                {
                                    Installer.Shortcut(launcher, Environment.GetFolderPath(Environment.SpecialFolder.Programs));
                                    if (DesktopShortcut.Checked) Installer.Shortcut(launcher,
                                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                                }
                                catch (Exception error)
                                {
                                    MessageBox.Show("程序已安装，但快捷方式创建失败：" + error.Message, Text);
                                }
                            }
                        }
                        finally
                        {
                            // The mutex is released even when a step inside fails, so a retry or a
                            // new instance can take it again.
                            mutex.ReleaseMutex();
                        }
                    }
                    // A portable upgrade deletes the old standalone executable and its .previous
                    // copy, unless the chosen launcher is that same file. NoLinks runs on the old
                    // path before the deletes.
                    if (portableUpgrade && !InstallFiles.Same(args[2], launcher))
                    {
                        failedStep = "清理旧版独立程序";
                        InstallFiles.NoLinks(args[2]);
                        File.Delete(args[2]);
                        File.Delete(args[2] + ".previous");
                    }
                    failedStep = "启动新版本";
                    Status("安装完成 · 100% · 即将启动同步器");
                    await Task.Yield();
                    // busy is cleared before the message box and launch, so the form can close
                    // once Install returns.
                    busy = false;
                    if (!updating || portableUpgrade)
                        MessageBox.Show(this, "安装完成。\n程序及助手数据位置：" + root, Text);
                    // The launcher is started with --wait-installer and this process id, through
                    // the shell.
                    var start = new ProcessStartInfo(launcher, "--wait-installer " + Process.GetCurrentProcess().Id)
                    {
                        UseShellExecute = true
                    };
                    Process.Start(start);
                    // SUCCESS is reported before completed closes the form and Main disposes the
                    // writer.
                    Installer.Report("SUCCESS\t安装完成");
                    completed = true;
                }
                catch (Exception failure)
                {
                    // A visible update shows the hidden install button again, relabelled as retry.
                    if (updating && !portableUpgrade)
                    {
                        install.Visible = true;
                        install.Text = "重试";
                    }
                    string message = (installed ? "程序已安装，后续步骤未完成" : "安装未完成") + "（" + failedStep + "）：\n" + failure.Message;
                    Status(message);
                    // A silent failure ends the run: exit code 1, an ERROR line with the same
                    // message, and the form closes. A visible failure leaves the form open for
                    // another attempt.
                    if (silent)
                    {
                        Environment.ExitCode = 1;
                        Installer.Report("ERROR\t" + message);
                        completed = true;
                    }
                }
            }
            finally
            {
                // The stage is deleted whenever it was created. The rollback folder is deleted
                // after a successful commit, or when it is missing or empty. Otherwise it is kept,
                // because it may hold the only copies of replaced files.
                foreach (var path in new[] { stage, rollback })
                    try { if (path.Length > 0 && (path != rollback || installed || !Directory.Exists(path) || Directory.GetFileSystemEntries(path).Length == 0)) InstallFiles.DeleteTree(path); }
                    catch { }
                // The package zip is removed whether or not the run succeeded. Cleanup errors are
                // swallowed so they cannot hide the result.
                try { if (package.Length > 0) File.Delete(package); }
                catch { }
                // 仅清理本次安装产生的空临时元数据目录
                if (!installed && package.Length > 0 && !File.Exists(InstallFiles.MarkerPath(root)))
                    try { foreach (var relative in new[] { "install/work", "install" }) { var path = InstallFiles.Child(root, relative); if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0) Directory.Delete(path); } }
                    catch { }
                busy = false;
                // Controls are restored only for an unfinished run on a live form. Browse and the
                // option boxes come back only for fresh installs and portable upgrades; the folder
                // stays read-only for regular updates.
                if (!completed && !IsDisposed && !Disposing)
                {
                    install.Enabled = cancel.Enabled = true;
                    browse.Enabled = !updating || portableUpgrade;
                    Folder.ReadOnly = updating && !portableUpgrade;
                    DesktopShortcut.Enabled = StartWithWindows.Enabled = !updating || portableUpgrade;
                }
                // A completed run closes the form, which ends Application.Run in Main.
                if (completed && !IsDisposed && !Disposing) Close();
            }
        }
    }
}
