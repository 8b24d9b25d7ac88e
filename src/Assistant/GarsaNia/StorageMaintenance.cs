/*
 * Runs storage cleanup on a background task at most once every ten minutes, with only one run at a
 * time. The static gate and the single cancellation source coordinate Schedule, StopAsync and
 * CompleteBeforeUpdate. A run migrates the legacy root, then removes only recognised generated
 * files: superseded executables, repair backups, program archives, legacy-import folders and old
 * update packages. It then cleans each game folder. I/O errors are written to cleanup-error.txt
 * instead of being thrown. ImportBeforeLoad performs the same legacy migrations in a different
 * mode, and StorageMaintenanceTests exercises all of this against a temporary directory.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GarsaNia;

internal static class StorageMaintenance {
    /// <summary>
    /// Guards work, gameFolders and the start decision, so two callers cannot both start a run.
    /// </summary>
    static readonly object gate = new();
    /// <summary>
    /// This source is never reset, so once StopAsync cancels it no further run can start.
    /// </summary>
    static readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Starts out completed so that the first Schedule call is free to start a run.
    /// </summary>
    static Task work = Task.CompletedTask;
    /// <summary>
    /// Earliest UTC time at which Run will do work. The default DateTime value lets the first run
    /// go ahead at once.
    /// </summary>
    static DateTime next;
    static string[] gameFolders = Array.Empty<string>();
    /// <summary>
    /// A null folders argument keeps the previously stored game folder list, so callers with no new
    /// folders can still trigger a run.
    /// </summary>
    internal static void Schedule(IEnumerable<string>? folders = null) {
        lock (gate) {
            // Duplicates are dropped case-insensitively, so "C:\Game" and "c:\game" are cleaned
            // once.
            if (folders != null) gameFolders = folders.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Skips when stopping, when a run is still in flight, or when inside the ten-minute
            // window.
            if (stop.IsCancellationRequested || !work.IsCompleted || DateTime.UtcNow < next) return;
            // The run gets its own copy, so a later Schedule that replaces gameFolders does not
            // change the list being walked.
            var games = gameFolders.ToArray();
            work = Task.Run(() => {
                // InstallFiles.Checkpoint is set to a delegate that throws once stop is cancelled.
                // The catch turns that into a normal completion, and the finally clears the
                // delegate. Any other exception escapes and faults the task.
                InstallFiles.Checkpoint = () => stop.Token.ThrowIfCancellationRequested();
                try { Run(games); } catch (OperationCanceledException) {} finally { InstallFiles.Checkpoint = null; }
            });
        }
    }
    /// <summary>
    /// Cancels under the lock so that no new run can start afterwards, then waits for the run
    /// already in flight.
    /// </summary>
    internal static async Task StopAsync() {
        Task current; lock (gate) { stop.Cancel(); current = work; }
        await current;
    }
    /// <summary>
    /// Waits for the current run, then forces a fresh one regardless of the ten-minute window and
    /// waits for that too. Schedule re-enters gate, which is allowed because C# locks are
    /// re-entrant. Nothing is started if StopAsync has already cancelled.
    /// </summary>
    internal static async Task CompleteBeforeUpdate() {
        Task current;
        lock (gate) current = work;
        await current;
        lock (gate) {
            if (stop.IsCancellationRequested) return;
            next = DateTime.MinValue;
            Schedule();
            current = work;
        }
        await current;
    }
    /// <summary>
    /// Also callable directly, for example from the tests. The throttle and next are set here
    /// rather than in Schedule.
    /// </summary>
    internal static void Run(IEnumerable<string>? games = null) {
        if (DateTime.UtcNow < next) return;
        // next is pushed forward before any work, so a run that fails also waits ten minutes
        // before retrying.
        next = DateTime.UtcNow.AddMinutes(10);
        try {
            // The legacy root is migrated with the same flag pair as the live cleanups in Clean,
            // and only when nothing is using it.
            if (InstallFiles.Installed(LocalStore.InstallRoot) && !InstallFiles.InUse(InstallFiles.LegacyRoot)) {
                InstallFiles.Migrate(LocalStore.InstallRoot, InstallFiles.LegacyRoot, true, false);
            }
            // Only IOException, UnauthorizedAccessException and Win32Exception are caught. A
            // failure stops the remaining steps in this block but not the game-folder loop. Other
            // exceptions, such as a bad version string, propagate.
            Clean(LocalStore.Root, LocalStore.InstallRoot, Version.Parse(SoftwareUpdate.VersionNumber));
            PackageDownload.CleanRuntimeCache(PackageDownload.RuntimeCache);
            // Skipped when the data root and legacy root are the same place, which the legacy
            // migration above has already handled.
            if (!InstallFiles.Same(LocalStore.Root, InstallFiles.LegacyRoot)) CleanLegacyArchives(LocalStore.InstallRoot, InstallFiles.LegacyRoot);
        } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception) {
            RecordError(ex);
        }
        // Each folder has its own catch, so one unreadable game folder does not stop the others.
        foreach (var folder in games ?? Array.Empty<string>()) {
            try { GameBackupCleanup.Clean(folder); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception) { RecordError(ex); }
        }
    }
    /// <summary>
    /// Overwrites the file with the local time and the message, so only the latest error is kept.
    /// Any failure while writing is swallowed.
    /// </summary>
    static void RecordError(Exception error) {
        try { File.WriteAllText(Path.Combine(LocalStore.Root, "cleanup-error.txt"), DateTimeOffset.Now + "\n" + error.Message); } catch {}
    }
    /// <summary>
    /// Deletes only files whose names or contents match known generated patterns and leaves
    /// anything unrecognised in place. NoLinks runs before the existence check, and the tests show
    /// it throws IOException on a directory link.
    /// </summary>
    internal static void Clean(string data, string install, Version current) {
        InstallFiles.NoLinks(data);
        if (!Directory.Exists(data)) return;
        StorageBudget.TrimLogs(data);
        // The ".previous" copy is removed only while the active executable exists, so a rollback
        // copy survives when the active one is missing.
        foreach (var rel in new[] { "ValsaVio.exe", "runtime/ValsaVio.exe" }) {
            string active = InstallFiles.Child(install, rel), old = InstallFiles.Child(install, rel + ".previous");
            if (File.Exists(active) && File.Exists(old)) File.Delete(old);
        }
        var app = InstallFiles.Child(install, "install");
        if (InstallFiles.Installed(install) && File.Exists(Path.Combine(data, "settings.json")) && Directory.Exists(app)) foreach (var folder in Directory.GetDirectories(app, "repair-*-backup")) {
            if (!Regex.IsMatch(Path.GetFileName(folder), @"^repair-[0-9]+-backup$")) continue;
            bool disposable = true;
            // Any file in a subfolder, or any name other than data-before.zip, verification.json
            // or settings-before[-suffix].json, marks the folder as not disposable. In the tests,
            // repair-0310-backup holding settings-before-mean.json is deleted, while
            // repair-099-backup holding unknown.lua stays.
            InstallFiles.Walk(folder, file => { var n = Path.GetFileName(file); if (Path.GetDirectoryName(file) != folder || (n != "data-before.zip" && n != "verification.json" && !Regex.IsMatch(n, @"^settings-before(?:-[a-z-]+)?\.json$"))) disposable = false; });
            if (disposable && !InstallFiles.InUse(folder)) InstallFiles.DeleteTree(folder);
        }
        // Accepts "legacy-import" exactly, or "legacy-import-" followed by a 32-digit hex GUID.
        // name[14..] is the text after the 14-character prefix, and "N" format requires no
        // hyphens.
        foreach (var folder in Directory.GetDirectories(data, "legacy-import*")) {
            var name = Path.GetFileName(folder);
            if (name != "legacy-import") {
                if (!name.StartsWith("legacy-import-")) continue;
                if (!Guid.TryParseExact(name[14..], "N", out _)) continue;
            }
            if (!InstallFiles.InUse(folder)) InstallFiles.Migrate(install, folder, true, false);
        }
        var backups = InstallFiles.Child(data, "addon-backups");
        if (Directory.Exists(backups)) {
            foreach (var archive in Directory.GetFiles(backups, "*.zip")) {
                var stem = Path.GetFileNameWithoutExtension(archive);
                // The length check keeps stem[^32..] in range. In "20261026-120000-000-<32 hex>",
                // the last 32 characters are the GUID, while "user" is too short and is kept.
                // DisposableProgramArchive then decides by content.
                if (stem.Length >= 32) {
                    if (Guid.TryParseExact(stem[^32..], "N", out _) && GameBackupCleanup.DisposableProgramArchive(archive)) { InstallFiles.NoLinks(archive); File.Delete(archive); }
                }
            }
            InstallFiles.RemoveEmpty(backups);
        }
        var updates = InstallFiles.Child(data, "updates");
        // Returning here ends Clean, so the update cleanup must stay last.
        if (!Directory.Exists(updates) || InstallFiles.InUse(updates)) return;
        // Deletes only "dialog-" folders followed by exactly 32 lowercase hex digits that are not
        // in use.
        foreach (var folder in Directory.GetDirectories(updates, "dialog-*")) if (Regex.IsMatch(Path.GetFileName(folder), @"\Adialog-[a-f0-9]{32}\z") && !InstallFiles.InUse(folder)) InstallFiles.DeleteTree(folder);
        foreach (var channel in new[] { "lite", "standalone" }) {
            var root = InstallFiles.Child(updates, channel);
            if (!Directory.Exists(root)) continue;
            InstallFiles.NoLinks(root);
            foreach (var folder in Directory.GetDirectories(root)) {
                if (!Version.TryParse(Path.GetFileName(folder), out var version)) continue;
                InstallFiles.NoLinks(folder);
                foreach (var rel in new[] { "ValsaVio.exe", "ValsaVio.exe.part" }) {
                    var file = InstallFiles.Child(folder, rel);
                    if (!File.Exists(file)) continue;
                    // Packages for versions up to the current one are removed, along with partial
                    // downloads older than a day. With current 0.3.15, 0.3.14/ValsaVio.exe is
                    // deleted and 0.3.16/ValsaVio.exe is kept.
                    if (version <= current || (rel.EndsWith(".part") && File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1))) File.Delete(file);
                }
                // A folder that still holds other files, such as user-note.txt in the tests, stays
                // after its package is deleted.
                InstallFiles.RemoveEmpty(folder);
            }
            InstallFiles.RemoveEmpty(root);
        }
        InstallFiles.RemoveEmpty(updates);
    }
    /// <summary>
    /// Applies the same legacy-import name filter as Clean to the legacy root instead of the data
    /// root.
    /// </summary>
    internal static void CleanLegacyArchives(string install, string parent) {
        if (!Directory.Exists(parent)) return;
        InstallFiles.NoLinks(parent);
        foreach (var folder in Directory.GetDirectories(parent, "legacy-import*")) {
            var name = Path.GetFileName(folder);
            if (name != "legacy-import") {
                if (!name.StartsWith("legacy-import-")) continue;
                if (!Guid.TryParseExact(name[14..], "N", out _)) continue;
            }
            if (!InstallFiles.InUse(folder)) InstallFiles.Migrate(install, folder, true, false);
        }
    }

    /// <summary>
    /// Uses the (false, true) flag pair. The tests show this pair merging the source settings.json
    /// into the destination, whereas (true, false) leaves the source settings in place.
    /// </summary>
    internal static void ImportBeforeLoad() {
        if (!InstallFiles.Installed(LocalStore.InstallRoot)) return;
        if (!InstallFiles.InUse(InstallFiles.LegacyRoot)) InstallFiles.Migrate(LocalStore.InstallRoot, InstallFiles.LegacyRoot, false, true);
        // When both roots resolve to the same path, Distinct scans it only once.
        foreach (var root in new[] { LocalStore.Root, InstallFiles.LegacyRoot }.Distinct(StringComparer.OrdinalIgnoreCase)) {
            if (!Directory.Exists(root)) continue;
            InstallFiles.NoLinks(root);
            foreach (var folder in Directory.GetDirectories(root, "legacy-import*")) {
                var name = Path.GetFileName(folder);
                if (name != "legacy-import") {
                    if (!name.StartsWith("legacy-import-")) continue;
                    if (!Guid.TryParseExact(name[14..], "N", out _)) continue;
                }
                if (!InstallFiles.InUse(folder)) InstallFiles.Migrate(LocalStore.InstallRoot, folder, false, true);
            }
        }
    }
}

/// <summary>
/// Each check receives a condition and a description. Everything is created under a random
/// temporary root that the finally deletes.
/// </summary>
internal static class StorageMaintenanceTests {
    internal static void Run(Action<bool, string> check) {
        var root = Path.Combine(Path.GetTempPath(), "meltato-clean-test-" + Guid.NewGuid().ToString("N"));
        try {
            Write("startup-source/queue/not-uploaded.lua", "pending");
            // Builds seven nested 45-character folders, giving a path of over 300 characters, so
            // the startup migration is tested against a long cache tree.
            var sourceDeep = "startup-source/App"; for (int i = 0; i < 7; i++) sourceDeep += "/" + new string('x', 45);
            var cacheAtStart = Write(sourceDeep + "/old.bin", "cache");
            InstallFiles.Migrate(Path.Combine(root, "startup-destination"), Path.Combine(root, "startup-source"), false, true);
            check(File.Exists(cacheAtStart) && File.ReadAllText(Path.Combine(root, "startup-destination/data/queue/not-uploaded.lua")) == "pending", "startup migrates queue without traversing or deleting long cache tree");
            InstallFiles.DeleteTree(Path.Combine(root, "startup-source"));
            Write("install/meltato-install.txt", "GarsaNia.Assistant.Install.v2");
            // This setup gives the recognised install layout plus data/settings.json that the
            // repair-backup branch of Clean requires.
            var oldRepair = Write("install/repair-0310-backup/settings-before-mean.json");
            Write("install/repair-033-backup/data-before.zip");
            var unknownRepair = Write("install/repair-099-backup/unknown.lua");
            var pending = Write("data/queue/pending.lua", "unsent");
            var settings = Write("data/settings.json", "{\"Marker\":\"current\"}");
            Write("ValsaVio.exe");
            var oldAppBackup = Write("ValsaVio.exe.previous");
            var oldPackage = Write("data/updates/standalone/0.3.14/ValsaVio.exe");
            var futurePackage = Write("data/updates/standalone/0.3.16/ValsaVio.exe");
            var customUpdateFile = Write("data/updates/standalone/0.3.14/user-note.txt");
            var oldBackup = Write("data/addon-backups/20261026-120000-000-" + Guid.NewGuid().ToString("N") + ".zip");
            // Write only creates the folders and the GUID-named path. The placeholder is then
            // replaced with a real zip archive.
            File.Delete(oldBackup);
            using (var archive = ZipFile.Open(oldBackup, ZipArchiveMode.Create))
                using (var stream = new StreamWriter(archive.CreateEntry("previous-MELTATO/MeltaToCore.lua").Open())) stream.Write("obsolete-program");
            var recoverableBackup = Write("data/addon-backups/20261026-120001-000-" + Guid.NewGuid().ToString("N") + ".zip");
            File.Delete(recoverableBackup);
            using (var archive = ZipFile.Open(recoverableBackup, ZipArchiveMode.Create))
                using (var stream = new StreamWriter(archive.CreateEntry("SavedVariables/ACCOUNT/MELTATO.lua").Open())) stream.Write("pending-scan-and-private-ledger");
            var failedBackup = Write("data/addon-backups/20261026-120002-000-" + Guid.NewGuid().ToString("N") + ".zip", "not-a-readable-archive");
            var userArchive = Write("data/addon-backups/user.zip");
            Write("data/legacy-import/queue/recovered.lua", "recover-me");
            Write("data/legacy-import/settings.json", "{}");
            Write("data/legacy-import/runtime/coreclr.dll");
            // The queue file is recovered here first, so the later check can expect the
            // legacy-import folder to be gone after Clean.
            InstallFiles.Migrate(root, Path.Combine(root, "data/legacy-import"), false, true);
            Write("runtime/ValsaVio.dll", "current-program");
            StorageMaintenance.Clean(Path.Combine(root, "data"), root, new Version("0.3.15"));
            check(!File.Exists(oldRepair) && !Directory.Exists(Path.Combine(root, "install/repair-033-backup")) && File.Exists(unknownRepair), "known historical repair backups removed while unknown contents retained");
            check(!File.Exists(oldPackage) && !File.Exists(oldBackup) && !File.Exists(oldAppBackup), "obsolete update packages and generated backups removed");
            check(File.Exists(recoverableBackup) && File.Exists(failedBackup), "archived pending scans private data and unreadable archives survive automatic cleanup");
            check(File.Exists(futurePackage) && File.Exists(customUpdateFile) && File.Exists(userArchive), "future update and unrecognized files preserved");
            check(File.ReadAllText(pending) == "unsent" && Convert.ToString(InstallFiles.ReadSettings(settings)["Marker"]) == "current" && File.Exists(Path.Combine(root, "runtime/ValsaVio.dll")), "active settings pending queue and runtime preserved");
            check(File.ReadAllText(Path.Combine(root, "data/queue/recovered.lua")) == "recover-me" && !Directory.Exists(Path.Combine(root, "data/legacy-import")), "archive queue recovered without retaining legacy archive");
            var earlyArchive = "early-root/legacy-import-" + Guid.NewGuid().ToString("N");
            Write(earlyArchive + "/queue/early-pending.lua", "early-pending");
            Write(earlyArchive + "/settings.json", "{}");
            Write(earlyArchive + "/runtime/coreclr.dll");
            Write(earlyArchive + "/App/old.exe");
            Write(earlyArchive + "/updates/old.exe");
            InstallFiles.Migrate(root, Path.Combine(root, earlyArchive), false, true);
            StorageMaintenance.CleanLegacyArchives(root, Path.Combine(root, "early-root"));
            check(!Directory.Exists(Path.Combine(root, earlyArchive)) && File.ReadAllText(Path.Combine(root, "data/queue/early-pending.lua")) == "early-pending", "GUID legacy-import archives in early user root are removed after preserving pending scans");
            var targetId = new string('a', 64); var sourceId = new string('b', 64);
            // The destination settings and the old settings overlap on targetId and differ in
            // GameFolders case, so the merge must keep "new-token" and end with two folders, two
            // transfers and two receipts.
            Write("merge/data/settings.json", JsonSerializer.Serialize(new {
                Credential = "new-token",
                GameFolders = new[] { "A" },
                Transfers = new[] { new { Id = targetId, Status = "等待上传" } },
                CompletedReceipts = new Dictionary<string, long> { [targetId] = 100L }
            }));
            Write("old-merge/settings.json", JsonSerializer.Serialize(new {
                Credential = "old-token",
                GameFolders = new[] { "a", "B" },
                Transfers = new[] {
                    new { Id = targetId, Status = "上传成功" },
                    new { Id = sourceId, Status = "等待上传" }
                },
                CompletedReceipts = new Dictionary<string, long> { [sourceId] = 200L }
            }));
            Write("old-merge/queue/" + sourceId + ".lua", "unsent-old");
            // The first call uses the live-cleanup flags and must leave old-merge/settings.json in
            // place. The second call uses the startup flags and performs the merge.
            InstallFiles.Migrate(Path.Combine(root, "merge"), Path.Combine(root, "old-merge"), true, false);
            check(File.Exists(Path.Combine(root, "old-merge/settings.json")), "live cleanup retains metadata for merge at next startup");
            InstallFiles.Migrate(Path.Combine(root, "merge"), Path.Combine(root, "old-merge"), true, true);
            var merged = InstallFiles.ReadSettings(Path.Combine(root, "merge/data/settings.json"));
            check(Convert.ToString(merged["Credential"]) == "new-token" && ((object[])merged["GameFolders"]).Length == 2 && ((object[])merged["Transfers"]).Length == 2 && ((Dictionary<string, object>)merged["CompletedReceipts"]).Count == 2, "migration merges paths receipts and scans without replacing current credentials");
            check(File.ReadAllText(Path.Combine(root, "merge/data/queue/" + sourceId + ".lua")) == "unsent-old", "metadata merge preserves pending payload");
            Write("legacy/queue/conflict.lua", "old"); Write("data/queue/conflict.lua", "new");
            var rejected = false;
            // The same queue file name exists on both sides with different content, so Migrate
            // must throw IOException and keep the source file.
            try { InstallFiles.Migrate(root, Path.Combine(root, "legacy"), true, true); } catch (IOException) { rejected = true; }
            check(rejected && File.ReadAllText(Path.Combine(root, "legacy/queue/conflict.lua")) == "old", "conflicting migration retains source scan");
            Write("legacy-nested/queue/a.lua", "pending");
            Write("legacy-nested/App/data/settings.json", "active");
            Write("legacy-nested/runtime/old.dll");
            InstallFiles.Migrate(Path.Combine(root, "legacy-nested/App"), Path.Combine(root, "legacy-nested"), true, true);
            check(File.ReadAllText(Path.Combine(root, "legacy-nested/App/data/queue/a.lua")) == "pending"
                && File.Exists(Path.Combine(root, "legacy-nested/App/data/settings.json"))
                && !Directory.Exists(Path.Combine(root, "legacy-nested/runtime")), "nested early installation keeps live data and removes unused runtime");
            // LocalStore.Root is shared static state, so it is redirected for the budget tests and
            // restored in the finally.
            var localRoot = LocalStore.Root;
            LocalStore.Root = Path.Combine(root, "budget");
            try {
                Directory.CreateDirectory(LocalStore.Queue);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var oldPending = new Transfer { Id = "pending", Status = "等待上传", Timestamp = now - 60L * 60 * 24 * 90 };
                // A single pending payload exactly at PendingLimit means even one more byte must
                // be refused, while that payload is kept.
                using (var handle = File.Create(oldPending.PayloadFile)) handle.SetLength(StorageBudget.PendingLimit);
                var queue = new Preferences { Transfers = new List<Transfer> { oldPending } };
                check(!StorageBudget.CanAccept(queue, 1L), "projected queue limit rejects extra byte without deleting unsent data");
                // 2100 completed transfers that are eight days old, plus 4200 receipts, push past
                // the record and receipt caps that Maintain must enforce.
                for (int i = 0; i < 2100; i++) queue.Transfers.Add(new Transfer { Id = "done" + i, Status = "上传成功", CompletedAt = now - 60L * 60 * 24 * 8 });
                for (int i = 0; i < 4200; i++) queue.CompletedReceipts["receipt" + i] = now - i;
                var oversizedCached = new Transfer { Id = "cached", Status = "已收录", CompletedAt = now - 10 };
                queue.Transfers.Add(oversizedCached);
                using (var handle = File.Create(oversizedCached.PayloadFile)) handle.SetLength(StorageBudget.CompletedLimit + 1);
                StorageBudget.Maintain(queue, now, true);
                check(File.Exists(oldPending.PayloadFile) && queue.Transfers.Contains(oldPending), "old pending scans survive both age and capacity cleanup");
                check(!File.Exists(oversizedCached.PayloadFile) && queue.Transfers.Count <= 2001 && queue.CompletedReceipts.Count == StorageBudget.ReceiptLimit, "completed payloads records and dedup receipts are bounded");
                var lockedConfirmed = new Transfer { Id = "locked", Status = "上传成功", CompletedAt = now - 60L * 60 * 24 * 8 };
                queue.Transfers.Add(lockedConfirmed);
                // The file is held open with FileShare.None. On systems using '/' separators that
                // does not stop deletion, so the check there passes without asserting retention.
                using (new FileStream(lockedConfirmed.PayloadFile, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    StorageBudget.Maintain(queue, now, false);
                    check(Path.DirectorySeparatorChar == '/' || queue.Transfers.Contains(lockedConfirmed) && lockedConfirmed.Status == "上传成功", "locked confirmed payload retains successful receipt for later cleanup");
                }
                StorageBudget.Maintain(queue, now, false);
                check(!File.Exists(lockedConfirmed.PayloadFile) && !queue.Transfers.Contains(lockedConfirmed), "confirmed payload is removed once file lock is released");
                var errorFile = Path.Combine(LocalStore.Root, "last-error.txt");
                // One MiB of filler plus a marker must be trimmed to a 262144-byte tail that still
                // ends with the marker.
                File.WriteAllText(errorFile, new string('x', 1048576) + "LATEST");
                StorageBudget.TrimLogs(LocalStore.Root);
                check(new FileInfo(errorFile).Length == 262144 && File.ReadAllText(errorFile).EndsWith("LATEST"), "error logs retain bounded recent tail");
                File.Delete(oldPending.PayloadFile);
                check(StorageBudget.CanAccept(queue, 1024L), "admission resumes after pending data leaves queue");
            } finally { LocalStore.Root = localRoot; }
            var outside = Write("outside/keep.txt", "safe");
            var link = Path.Combine(root, "data/updates/lite");
            // Creates a directory symbolic link with the ln tool, pointing data/updates/lite
            // outside the data root. Directory.Delete later removes only the link.
            System.Diagnostics.Process.Start("ln", $"-s \"{Path.Combine(root, "outside")}\" \"{link}\"")!.WaitForExit();
            var rejectedLink = false;
            try { StorageMaintenance.Clean(Path.Combine(root, "data"), root, new Version("0.3.15")); } catch (IOException) { rejectedLink = true; }
            Directory.Delete(link);
            check(rejectedLink && File.ReadAllText(outside) == "safe", "cleanup refuses directory links");
        } finally { InstallFiles.DeleteTree(root); }
        // Resolves rel under root through InstallFiles.Child, creates its folders, writes the text
        // and returns the full path.
        string Write(string rel, string value = "test") { var path = InstallFiles.Child(root, rel); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, value); return path; }
    }
}
