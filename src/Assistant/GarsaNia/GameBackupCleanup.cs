/*
 * Removes redundant files from the client's MeltaToAddonBackups folder. CleanCore scans snapshot
 * directories, sorts their files into saved-variable copies and program files, and adds the
 * matching live saved files as keepers. It then deletes backup copies that share account, size and
 * SHA-256 with a preferred keeper, deletes program files when the plugin matches, and prunes empty
 * directories. Before each delete it checks again that the file still has its scanned size and
 * timestamps and that the client is not running. A per-root signature in `unchanged` lets a later
 * call skip the work when nothing has changed since a clean, complete pass.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace GarsaNia;

internal static class GameBackupCleanup
{
    /// <summary>
    /// Maps a backup root to the signature of its last pass that removed nothing and completed.
    /// Later calls compare against it to skip rescanning.
    /// </summary>
    private static readonly Dictionary<string, string> unchanged = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs just before each duplicate delete attempt, whether or not that delete then succeeds.
    /// </summary>
    internal static Action? BeforeDuplicateDelete;

    /// <summary>
    /// Anchored with \A and \z, so the whole name must match: either digit groups of 8, 6 and 3
    /// followed by 32 hex characters, or one of the fixed prefixes followed by an 8-digit and a
    /// 6-digit group.
    /// </summary>
    private static readonly Regex SnapshotName = new(
        @"\A(?:\d{8}-\d{6}-\d{3}-[a-fA-F0-9]{32}|(?:import-layout|layout|ledger-layout|ledger-summary|ledger-test|ledger-test31|market-alias|native-tabs|npc-ledger|tab-compat)-\d{8}-\d{6})\z");

    private static readonly HashSet<string> SaveNames = new(
        ["MELTATO.lua", "MELTATO.lua.bak", "AuctionArbitrageScanner.lua", "AuctionArbitrageScanner.lua.bak"],
        StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> ProgramFolders = new(
        ["previous-MELTATO", "AuctionArbitrageScanner", "staged-MELTATO", "failed-MELTATO"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a new set on every access, so each Contains call inside a loop rebuilds it from
    /// Games.PluginFiles plus the four extra names.
    /// </summary>
    private static HashSet<string> ProgramNames
    {
        get
        {
            return new(Enumerable.Concat(Games.PluginFiles, new[] { "AuctionArbitrageScanner.toc", "MeltaToWebPrices.lua", "MeltaToDeskHistory.lua", "probe-before.toc" }),
                StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Returns true only when every file entry is a program name at the top level, or sits directly
    /// inside a program folder. An archive with no file entries returns true. More than 10,000
    /// entries, or a corrupt archive, returns false.
    /// </summary>
    internal static bool DisposableProgramArchive(string path)
    {
        InstallFiles.NoLinks(path);
        try
        {
            using var archive = ZipFile.OpenRead(path);
            if (archive.Entries.Count > 10_000)
            {
                return false;
            }
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                InstallFiles.Checkpoint?.Invoke();
                // Only a trailing forward slash marks a directory entry, while the split below
                // treats backslashes as separators too.
                if (entry.FullName.EndsWith('/'))
                {
                    continue;
                }
                string[] parts = entry.FullName.Replace('\\', '/').Split('/');
                if (!(parts.Length == 1 && ProgramNames.Contains(parts[0])) &&
                    !(parts.Length == 2 && ProgramFolders.Contains(parts[0]) && ProgramNames.Contains(parts[1])))
                {
                    return false;
                }
            }
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Does not wait for the lock. If another caller holds Games.AddonFilesGate, this returns an
    /// all-zero result with Unchanged false.
    /// </summary>
    internal static Result Clean(string client)
    {
        if (!Monitor.TryEnter(Games.AddonFilesGate))
        {
            return new Result(0, 0, 0);
        }
        try
        {
            return CleanCore(client);
        }
        finally
        {
            Monitor.Exit(Games.AddonFilesGate);
        }
    }

    private static Result CleanCore(string client)
    {
        if (Games.ClientRunning())
        {
            return new Result(0, 0, 0);
        }
        InstallFiles.NoLinks(client);
        string root = InstallFiles.Child(client, "MeltaToAddonBackups");
        if (!Directory.Exists(root))
        {
            return new Result(0, 0, 0);
        }

        // Directories whose names fail SnapshotName are never read. Ordinal order makes both the
        // scan and the signature deterministic.
        string[] snapshots = Directory.GetDirectories(root).Where(d => SnapshotName.IsMatch(Path.GetFileName(d))).OrderBy(d => d, StringComparer.Ordinal).ToArray();
        var files = new List<Entry>();
        foreach (string snapshot in snapshots)
        {
            ReadTree(snapshot, files);
        }

        var saved = new List<Saved>();
        var programs = new List<Entry>();
        foreach (Entry file in files)
        {
            string[] relative = Path.GetRelativePath(root, file.Path).Split(Path.DirectorySeparatorChar);
            if (relative.Length == 4 && relative[1] == "SavedVariables" && SaveNames.Contains(relative[3]))
            {
                saved.Add(new Saved(file, relative[2], false));
            }
            else if (relative.Length == 3 && ProgramFolders.Contains(relative[1]) && ProgramNames.Contains(relative[2]) ||
                relative.Length == 2 && ProgramNames.Contains(relative[1]))
            {
                programs.Add(file);
            }
        }
        // Live copies are added only for accounts seen in backups. They can act as keepers but are
        // never deleted.
        foreach (string account in saved.Select(s => s.Account).Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
        {
            foreach (string name in SaveNames)
            {
                string live = InstallFiles.Child(client, Path.Combine("WTF", "Account", account, "SavedVariables", name));
                if (File.Exists(live))
                {
                    saved.Add(new Saved(ReadEntry(live), account, true));
                }
            }
        }

        // Captured once for the signature and checked again before program files are removed, so a
        // change in plugin state voids the cache.
        bool ready = Games.PluginMatches(client);
        // Each scanned backup file and each live saved file contributes path, size, write ticks
        // and creation ticks. Any touch to these files changes the signature.
        string signature = string.Join(
            "\n",
            files.Concat(saved.Where(s => s.Live).Select(s => s.File)).OrderBy(f => f.Path, StringComparer.Ordinal).Select(f => $"{f.Path}|{f.Size}|{f.Written}|{f.Created}")) + "|ready=" + ready;
        if (unchanged.TryGetValue(root, out string? old) && old == signature)
        {
            // The retained count here skips the File.Exists check, since no file was touched.
            return new Result(0, 0, saved.Count(s => !s.Live), Unchanged: true);
        }

        int removed = 0;
        long bytes = 0;
        bool complete = true;
        // Hashing happens only within groups of the same account and size that have more than one
        // member. A lone copy can't have a duplicate.
        foreach (var group in saved.GroupBy(s => (Account: s.Account.ToUpperInvariant(), s.File.Size)).Where(g => g.Count() > 1))
        {
            var existing = new Dictionary<string, Saved>();
            // The first copy seen for each digest becomes the keeper. Live copies come first, then
            // non-.bak files before .bak files, then paths in descending ordinal order. With
            // timestamp snapshot names this puts newer snapshots first. If A sorts before B and
            // their copies hash alike, B is kept and A's copy is deleted.
            foreach (Saved copy in group.OrderByDescending(s => s.Live).ThenBy(s => s.File.Path.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)).ThenByDescending(s => s.File.Path, StringComparer.Ordinal))
            {
                InstallFiles.Checkpoint?.Invoke();
                if (Games.ClientRunning())
                {
                    // Stops mid-pass when the client starts. The partial counts are returned and
                    // the cache entry is left untouched.
                    return new Result(removed, bytes, saved.Count(s => !s.Live && File.Exists(s.File.Path)), false);
                }
                string? digest = Digest(copy.File);
                // A null digest means the file changed or vanished since the scan. The pass is
                // then marked incomplete so its signature is not cached.
                if (digest == null)
                {
                    complete = false;
                    continue;
                }
                if (!existing.TryGetValue(digest, out Saved? keeper))
                {
                    existing[digest] = copy;
                }
                else if (!copy.Live)
                {
                    BeforeDuplicateDelete?.Invoke();
                    if (DeleteDuplicate(root, copy.File, keeper.File, digest))
                    {
                        removed++;
                        bytes += copy.File.Size;
                    }
                    else
                    {
                        complete = false;
                    }
                }
            }
        }

        // Program files are removed only when the plugin matched both before and after the
        // duplicate pass.
        if (ready && Games.PluginMatches(client))
        {
            foreach (Entry file in programs)
            {
                InstallFiles.Checkpoint?.Invoke();
                if (Games.ClientRunning())
                {
                    complete = false;
                    break;
                }
                AssertChild(root, file.Path);
                if (!Matches(file))
                {
                    complete = false;
                    continue;
                }
                // Matches just above confirmed the file is unchanged since the scan.
                File.Delete(file.Path);
                removed++;
                bytes += file.Size;
            }
        }

        // Pruning runs only while the client is stopped. The root itself goes once it is empty.
        if (!Games.ClientRunning())
        {
            foreach (string snapshot in snapshots)
            {
                InstallFiles.RemoveEmpty(snapshot);
            }
            if (!Directory.EnumerateFileSystemEntries(root).Any())
            {
                Directory.Delete(root);
            }
        }
        else
        {
            complete = false;
        }
        // Only a pass that removed nothing and finished everything is cached. Any other outcome
        // clears the entry so the next call rescans.
        if (removed == 0 && complete)
        {
            unchanged[root] = signature;
        }
        else
        {
            unchanged.Remove(root);
        }
        return new Result(removed, bytes, saved.Count(s => !s.Live && File.Exists(s.File.Path)));
    }

    /// <summary>
    /// Walks one snapshot using an explicit stack. It throws IOException beyond depth 16 or after
    /// 10,000 entries, counting directories, and that exception aborts the whole CleanCore call.
    /// </summary>
    private static void ReadTree(string root, List<Entry> files)
    {
        var pending = new Stack<(string Path, int Depth)>();
        pending.Push((root, 0));
        int scanned = 0;
        // 显式栈避免异常目录层级把递归压爆。
        while (pending.Count > 0)
        {
            InstallFiles.Checkpoint?.Invoke();
            var (directory, depth) = pending.Pop();
            InstallFiles.NoLinks(directory);
            if (depth > 16)
            {
                throw new IOException("旧插件目录层级异常，已保留原文件。");
            }
            foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
            {
                if (++scanned > 10000)
                {
                    throw new IOException("旧插件目录内容超出检查上限，已保留原文件。");
                }
                InstallFiles.NoLinks(entry);
                if (Directory.Exists(entry))
                {
                    pending.Push((entry, depth + 1));
                }
                else
                {
                    files.Add(ReadEntry(entry));
                }
            }
        }
    }

    /// <summary>
    /// Record equality on Entry compares all four fields, so a later ReadEntry can detect a resize,
    /// rewrite or recreation.
    /// </summary>
    private static Entry ReadEntry(string path)
    {
        var info = new FileInfo(path);
        return new Entry(path, info.Length, info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks);
    }

    private static bool Matches(Entry file)
    {
        return File.Exists(file.Path) && ReadEntry(file.Path) == file;
    }

    /// <summary>
    /// Checks the entry both before and after hashing, so a file rewritten while it is read yields
    /// null. FileShare.Read blocks writers during the read.
    /// </summary>
    private static string? Digest(Entry file)
    {
        InstallFiles.NoLinks(file.Path);
        if (!Matches(file))
        {
            return null;
        }
        using var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        string hash = Hash(stream);
        return Matches(file) ? hash : null;
    }

    /// <summary>
    /// Reads in 128 KiB chunks and returns uppercase hex, the same form as the digests it is
    /// compared against.
    /// </summary>
    private static string Hash(Stream stream)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            InstallFiles.Checkpoint?.Invoke();
            sha.AppendData(buffer, 0, read);
        }
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    /// <summary>
    /// Appends the separator before the prefix test, so a sibling such as MeltaToAddonBackups2 does
    /// not pass. The comparison ignores case.
    /// </summary>
    private static void AssertChild(string root, string path)
    {
        string full = Path.GetFullPath(path);
        if (!full.StartsWith(InstallFiles.Full(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("清理路径超出旧插件备份目录。");
        }
        InstallFiles.NoLinks(path);
    }

    /// <summary>
    /// Hashes both files again while both handles are open. The keeper is opened without
    /// FileShare.Write, which keeps it from being rewritten before the delete. The candidate allows
    /// FileShare.Delete, so File.Delete can succeed while its own handle is still open.
    /// </summary>
    private static bool DeleteDuplicate(string root, Entry candidate, Entry keeper, string expected)
    {
        AssertChild(root, candidate.Path);
        InstallFiles.NoLinks(keeper.Path);
        if (Games.ClientRunning() || !Matches(candidate) || !Matches(keeper))
        {
            return false;
        }
        using var keptStream = new FileStream(keeper.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var duplicateStream = new FileStream(
            candidate.Path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        if (Hash(keptStream) != expected || Hash(duplicateStream) != expected ||
            !Matches(candidate) || !Matches(keeper) || Games.ClientRunning())
        {
            return false;
        }
        AssertChild(root, candidate.Path);
        File.Delete(candidate.Path);
        return true;
    }

    /// <summary>
    /// RetainedSavedFiles counts only backup copies, never live files.
    /// </summary>
    internal sealed record Result(int RemovedFiles, long RemovedBytes, int RetainedSavedFiles, bool Unchanged = false);

    private sealed record Entry(string Path, long Size, long Written, long Created);

    /// <summary>
    /// Live is true for files read from the client's WTF account tree rather than from a snapshot.
    /// </summary>
    private sealed record Saved(Entry File, string Account, bool Live);
}
