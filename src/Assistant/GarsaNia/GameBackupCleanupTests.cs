/*
 * Exercises GameBackupCleanup.Clean against throwaway game folders under a fresh temp directory,
 * with one subfolder per scenario: duplicate snapshot copies, live saved variables, program
 * snapshots, races, busy and cancelled runs, locked files, links and deep trees. Each scenario
 * writes files through a local helper, runs Clean and passes each expectation to the caller's
 * check callback as a condition and a description. Static hooks on Games, InstallFiles and
 * GameBackupCleanup are swapped in to simulate a running client, a shutdown or a file change
 * between inspection and deletion. The finally block restores the hooks and deletes the whole
 * scratch tree.
 */
namespace GarsaNia;

internal static class GameBackupCleanupTests {
    internal static void Run(Action<bool, string> check) {
        // The random suffix gives each run its own tree, so leftovers from an earlier run cannot
        // affect the counts below.
        var scratch = Path.Combine(Path.GetTempPath(), "meltato-game-clean-" + Guid.NewGuid().ToString("N"));
        // The current hooks are saved so that the finally block can put them back. The client is
        // forced to "not running", otherwise every scenario would be deferred.
        var clientRunning = Games.ClientRunning; var checkpoint = InstallFiles.Checkpoint; Games.ClientRunning = () => false;
        // Resolves the relative path under scratch through InstallFiles.Child, creates missing
        // parent folders, writes the content and returns the full path.
        string file(string relative, string value = "test") { var path = InstallFiles.Child(scratch, relative); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, value); return path; }
        try {
            // Three snapshots hold identical content for the same account file, one of them under
            // a .bak name. Exactly one of the three is expected to survive.
            var duplicateRoot = Path.Combine(scratch, "duplicates"); var oldest = file(BackupPath(
                "duplicates", "20261001-120000-000-11111111111111111111111111111111", "SavedVariables/ACCOUNT/MELTATO.lua"), "unuploaded-scan-with-private-ledger");
            var middle = file(BackupPath("duplicates", "20261002-120000-000-22222222222222222222222222222222", "SavedVariables/ACCOUNT/MELTATO.lua"), "unuploaded-scan-with-private-ledger");
            var newest = file(BackupPath("duplicates", "20261003-120000-000-33333333333333333333333333333333", "SavedVariables/ACCOUNT/MELTATO.lua.bak"), "unuploaded-scan-with-private-ledger");
            // Files with content of their own, or under a different account folder, must survive
            // even though they sit in the same snapshots.
            var unique = file(BackupPath("duplicates", "20261001-120000-000-11111111111111111111111111111111", "SavedVariables/ACCOUNT/AuctionArbitrageScanner.lua"), "unique-unuploaded-scan");
            var ledger = file(BackupPath("duplicates", "20261002-120000-000-22222222222222222222222222222222", "SavedVariables/ACCOUNT/AuctionArbitrageScanner.lua"), "unique-private-ledger");
            var other = file(BackupPath("duplicates", "20261001-120000-000-11111111111111111111111111111111", "SavedVariables/OTHER/MELTATO.lua"), "unuploaded-scan-with-private-ledger");
            // A folder name that does not follow the snapshot naming is expected to be left
            // untouched.
            var unknown = file("duplicates/MeltaToAddonBackups/user-copy/SavedVariables/ACCOUNT/MELTATO.lua", "unuploaded-scan-with-private-ledger");
            var note = file(BackupPath("duplicates", "20261001-120000-000-11111111111111111111111111111111", "personal-note.txt"), "keep-my-note");
            var result = GameBackupCleanup.Clean(duplicateRoot);
            // The check does not fix which of the three copies survives, only that exactly one
            // does and that its content is unchanged.
            var remaining = new[] { oldest, middle, newest }.Where(File.Exists).ToArray();
            check(result.RemovedFiles == 2 && remaining.Length == 1 && File.ReadAllText(remaining[0]) == "unuploaded-scan-with-private-ledger",
                "game cleanup preserves one exact copy of pending scans and private data");
            check(File.Exists(unique) && File.Exists(ledger) && File.Exists(other), "game cleanup retains unique pending scans ledgers and other account copies");
            check(File.Exists(unknown) && File.Exists(note), "game cleanup leaves unrecognized snapshots and user files alone");
            // The Unchanged check applies to the third pass, run after a repeat pass on the same
            // tree.
            GameBackupCleanup.Clean(duplicateRoot);
            check(GameBackupCleanup.Clean(duplicateRoot).Unchanged, "unchanged game backups skip repeat content hashing using memory only");
            // Six files are expected: the surviving copy plus the five untouched ones. Any extra
            // file left by Clean would break the count.
            var ordinaryFiles = Directory.GetFiles(duplicateRoot, "*", SearchOption.AllDirectories);
            check(ordinaryFiles.Length == 6
                && ordinaryFiles.All(x => new[] { remaining[0], unique, ledger, other, unknown, note }.Contains(x)),
                "game cleanup creates no persistent indexes archives or logs");
            // A live saved-variables file plus an identical backup copy. The copy is expected to
            // go, and the emptied backup root with it.
            var activeSaved = file("active/WTF/Account/ACCOUNT/SavedVariables/MELTATO.lua", "live-pending-scan");
            var activeCopy = file(BackupPath("active", "20261001-120000-000-11111111111111111111111111111111", "SavedVariables/ACCOUNT/MELTATO.lua"), "live-pending-scan");
            GameBackupCleanup.Clean(Path.Combine(scratch, "active"));
            check(File.ReadAllText(activeSaved) == "live-pending-scan" && !File.Exists(activeCopy)
                  && !Directory.Exists(Path.Combine(scratch, "active/MeltaToAddonBackups")),
                "live saved variables survive and their identical obsolete copies are removed");
            // One file name is expected to be recognised as part of the program and one is not;
            // only the recognised one may ever be removed.
            var oldProgram = file(BackupPath("program", "20261001-120000-000-11111111111111111111111111111111", "previous-MELTATO/MeltaToCore.lua"), "obsolete-program");
            var unknownProgram = file(BackupPath("program", "20261001-120000-000-11111111111111111111111111111111", "previous-MELTATO/custom.lua"), "unknown-program");
            var programRoot = Path.Combine(scratch, "program");
            GameBackupCleanup.Clean(programRoot);
            // No addon is installed yet, so the program snapshot must stay.
            check(File.Exists(oldProgram), "incomplete active addon keeps its old program snapshots");
            // Installs every file in Games.PluginFiles plus the two data files from Assets, so
            // that PluginMatches can succeed before and after cleanup.
            var activeAddon = Path.Combine(Games.AddonDirectory(programRoot), "MELTATO"); Directory.CreateDirectory(activeAddon);
            foreach (var part in Games.PluginFiles) File.WriteAllBytes(Path.Combine(activeAddon, part), Assets.PluginBytes(part));
            File.WriteAllBytes(Path.Combine(activeAddon, "MeltaToWebPrices.lua"), Assets.PluginBytes("MeltaToWebPrices.lua"));
            File.WriteAllBytes(Path.Combine(activeAddon, "MeltaToDeskHistory.lua"), Assets.PluginBytes("MeltaToDeskHistory.lua"));
            var matches = Games.PluginMatches(programRoot);
            GameBackupCleanup.Clean(programRoot);
            check(matches && !File.Exists(oldProgram) && File.Exists(unknownProgram) && Games.PluginMatches(programRoot),
                "verified active addon permits obsolete program cleanup without changing active or unknown files");
            var raceA = file(BackupPath("race", "20261001-120000-000-11111111111111111111111111111111", "SavedVariables/A/MELTATO.lua"), "same-data");
            var raceB = file(BackupPath("race", "20261002-120000-000-22222222222222222222222222222222", "SavedVariables/A/MELTATO.lua"), "same-data");
            // The hook rewrites raceB, the later snapshot, just before deletion. The check expects
            // raceA to survive with its own content.
            GameBackupCleanup.BeforeDuplicateDelete = () => File.WriteAllText(raceB, "changed-and-unique");
            GameBackupCleanup.Clean(Path.Combine(scratch, "race"));
            GameBackupCleanup.BeforeDuplicateDelete = null;
            check(File.ReadAllText(raceA) == "same-data" && File.ReadAllText(raceB) == "changed-and-unique",
                "keeper changed after inspection prevents deletion of the other copy");
            // Both files are reset to the same content. The hook then writes a different string of
            // the same length, nine characters each, and restores the old write time. Only
            // rereading the content can reveal the change.
            File.WriteAllText(raceA, "same-data"); File.WriteAllText(raceB, "same-data");
            var originalTime = File.GetLastWriteTimeUtc(raceA);
            GameBackupCleanup.BeforeDuplicateDelete = () => { File.WriteAllText(raceA, "new--data"); File.SetLastWriteTimeUtc(raceA, originalTime); };
            GameBackupCleanup.Clean(Path.Combine(scratch, "race")); GameBackupCleanup.BeforeDuplicateDelete = null;
            check(File.ReadAllText(raceA) == "new--data" && File.ReadAllText(raceB) == "same-data",
                "same-size same-timestamp candidate changes are detected by locked rehash");
            var pendingA = file(BackupPath("busy", "20261001-120000-000-11111111111111111111111111111111", "SavedVariables/A/MELTATO.lua"), "pending");
            var pendingB = file(BackupPath("busy", "20261002-120000-000-22222222222222222222222222222222", "SavedVariables/A/MELTATO.lua"), "pending");
            GameBackupCleanup.Result cleanupResult;
            // This thread holds the gate while it blocks on the task. Clean on the other thread
            // must give up rather than wait for the gate, or the test would hang.
            lock (Games.AddonFilesGate) {
                cleanupResult = Task.Run(() => GameBackupCleanup.Clean(Path.Combine(scratch, "busy"))).GetAwaiter().GetResult();
            }
            check(cleanupResult.RemovedFiles == 0 && File.Exists(pendingA) && File.Exists(pendingB),
                "active addon installation excludes concurrent cleanup of its transaction folders");
            Games.ClientRunning = () => true; GameBackupCleanup.Clean(Path.Combine(scratch, "busy")); Games.ClientRunning = () => false;
            check(File.Exists(pendingA) && File.Exists(pendingB), "running game defers backup cleanup");
            // The client flips to "running" during the cleanup pass, after the initial check has
            // already passed.
            GameBackupCleanup.BeforeDuplicateDelete = () => Games.ClientRunning = () => true;
            GameBackupCleanup.Clean(Path.Combine(scratch, "busy")); Games.ClientRunning = () => false;
            GameBackupCleanup.BeforeDuplicateDelete = null;
            check(File.Exists(pendingA) && File.Exists(pendingB), "game starting during cleanup prevents pending deletion");
            // Every checkpoint throws, imitating a shutdown. The exception is expected to reach
            // the caller with both copies still present.
            var cancellationStopped = false; InstallFiles.Checkpoint = () => { throw new OperationCanceledException(); };
            try { GameBackupCleanup.Clean(Path.Combine(scratch, "busy")); } catch (OperationCanceledException) { cancellationStopped = true; } finally { InstallFiles.Checkpoint = checkpoint; }
            check(cancellationStopped && File.Exists(pendingA) && File.Exists(pendingB), "shutdown cancellation preserves all pending copies");
            var lockedDuplicate = false;
            // The open handle with FileShare.None is expected to make Clean throw IOException,
            // with both copies retained.
            using (new FileStream(pendingB, FileMode.Open, FileAccess.Read, FileShare.None)) {
                try { GameBackupCleanup.Clean(Path.Combine(scratch, "busy")); }
                catch (IOException) { lockedDuplicate = true; }
            }
            check(lockedDuplicate && File.Exists(pendingA) && File.Exists(pendingB), "locked data is retained for a later cleanup attempt");
            var normalLeft = file(BackupPath("linked", "20261001-120000-000-11111111111111111111111111111111", "SavedVariables/A/MELTATO.lua"), "pending");
            var normalRight = file(BackupPath("linked", "20261002-120000-000-22222222222222222222222222222222", "SavedVariables/A/MELTATO.lua"), "pending");
            var outside = file("outside/never-delete.lua", "outside-data");
            // A third snapshot's previous-MELTATO entry is made a symbolic link, created with the
            // ln command, to a folder outside the backups.
            var link = Path.Combine(scratch, BackupPath("linked", "20261003-120000-000-33333333333333333333333333333333", "previous-MELTATO"));
            Directory.CreateDirectory(Path.GetDirectoryName(link)!); System.Diagnostics.Process.Start("ln", $"-s \"{Path.GetDirectoryName(outside)}\" \"{link}\"")!.WaitForExit();
            var linkRejected = false;
            try { GameBackupCleanup.Clean(Path.Combine(scratch, "linked")); } catch (IOException) { linkRejected = true; }
            finally { Directory.Delete(link); }
            check(linkRejected && File.Exists(normalLeft) && File.Exists(normalRight) && File.ReadAllText(outside) == "outside-data",
                "backup links are rejected before any data removal or outside traversal");
            var deep = BackupPath("bounded", "20261001-120000-000-11111111111111111111111111111111", "unknown");
            // Seventeen nested "sub" levels under an unknown folder; Clean is expected to refuse
            // with IOException rather than walk the tree.
            for (var i = 0; i < 17; i++) deep += "/sub";
            var deepFile = file(deep + "/pending.lua", "deep-data");
            var deepRejected = false;
            try { GameBackupCleanup.Clean(Path.Combine(scratch, "bounded")); } catch (IOException) { deepRejected = true; }
            check(deepRejected && File.ReadAllText(deepFile) == "deep-data",
                "abnormal nested backup trees are preserved without unbounded cleanup");
        } finally { Games.ClientRunning = clientRunning; InstallFiles.Checkpoint = checkpoint; GameBackupCleanup.BeforeDuplicateDelete = null; InstallFiles.DeleteTree(scratch); }
    }
    /// <summary>
    /// Example: BackupPath("race", "S", "a.lua") gives "race/MeltaToAddonBackups/S/a.lua".
    /// </summary>
    internal static string BackupPath(string client, string snapshot, string tail) => client + "/MeltaToAddonBackups/" + snapshot + "/" + tail;
}
