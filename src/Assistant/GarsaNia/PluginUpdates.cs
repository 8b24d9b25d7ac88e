/*
 * Fetches, verifies and caches an add-on package, then serves its files from memory. Refresh
 * downloads a small JSON manifest, accepts it through ReadManifest, downloads the zip it names
 * only when the version is newer, checks it with Validate and saves both to the local store.
 * LoadCache rebuilds the same Package from those saved files once per process. The static current
 * package and loaded flag are shared state guarded by Games.AddonFilesGate, while RefreshGate lets
 * just one refresh run at a time. Available, Version, Files and Bytes each load the cache before
 * reading.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarsaNia;

internal static partial class PluginUpdates
{
    internal const string ManifestUrl = "https://www.addon-downloads.example/downloads/addon-latest.json";
    /// <summary>
    /// 20971520 bytes is 20 MiB, the cap on the downloaded zip and on the manifest's declared size;
    /// MaxExpanded (64 MiB) caps each uncompressed entry and also their total.
    /// </summary>
    internal const int MaxZip = 20971520;
    internal const int MaxExpanded = 67108864;

    /// <summary>
    /// Lowercase property names let default System.Text.Json binding match the manifest's keys;
    /// files maps each archive entry name to its expected lowercase hex SHA-256.
    /// </summary>
    internal sealed record Manifest(int schema, string version, string minimum_assistant_version,
        string url, string sha256, long size, Dictionary<string, string> files);
    internal sealed record Package(Manifest Info, Dictionary<string, byte[]> Files);
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static Package? current;
    private static bool loaded;
    /// <summary>
    /// Non-forced refreshes before this time return at once.
    /// </summary>
    private static DateTime nextCheck;
    internal static string? LastError { get; private set; }
    internal static bool Available { get { LoadCache(); return current != null; } }
    internal static string Version { get { LoadCache(); return current?.Info.version ?? "待联网检查"; } }
    /// <summary>
    /// Leaves the two named Lua files out of the list, though Bytes still returns them; empty when
    /// there is no package.
    /// </summary>
    internal static string[] Files { get { LoadCache(); return current?.Files.Keys.Where(n =>
        n != "MeltaToWebPrices.lua" && n != "MeltaToDeskHistory.lua").ToArray() ?? Array.Empty<string>(); } }
    internal static byte[] Bytes(string name)
    {
        LoadCache();
        return current?.Files.TryGetValue(name, out var b) == true ? b :
            throw new InvalidDataException("请联网下载插件后再安装。");
    }
    private static string Cache => Path.Combine(LocalStore.Root, "updates", "addon");
    private static void NoLinks(string path)
    {
        // Walks from the cache directory up through every ancestor, refusing any existing
        // directory that is a reparse point such as a symbolic link or junction.
        for (var d = new DirectoryInfo(path); d != null; d = d.Parent)
        {
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("插件缓存目录包含链接。");
        }
    }
    private static void LoadCache()
    {
        lock (Games.AddonFilesGate)
        {
            if (loaded) return;
            // Set before the attempt, so a missing or corrupt cache is not re-read on every
            // property access; afterwards only Refresh replaces current.
            loaded = true;
            try
            {
                NoLinks(Cache);
                var m = Path.Combine(Cache, "manifest.json"); var z = Path.Combine(Cache, "package.zip");
                // Both files must exist, be non-links and fit the limits that ReadManifest and
                // Download impose before anything is read.
                if (File.Exists(m) && File.Exists(z) && (File.GetAttributes(m) & FileAttributes.ReparsePoint) == 0 && (File.GetAttributes(z) & FileAttributes.ReparsePoint) == 0 && new FileInfo(m).Length <= 65536 && new FileInfo(z).Length <= MaxZip)
                    current = Validate(File.ReadAllBytes(m), File.ReadAllBytes(z));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or ArgumentException)
            { LastError = "插件缓存需要重新下载"; }
        }
    }
    internal static Uri Trusted(string url)
    {
        // Needs an absolute https URL on the fixed host and default port, with no user info, query
        // or fragment, and a path under /downloads/; a matching path with "?x=1" appended throws.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "https" ||
            u.Host != "www.addon-downloads.example" || !u.IsDefaultPort || u.UserInfo.Length != 0 ||
            !u.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) ||
            u.Query.Length != 0 || u.Fragment.Length != 0)
            throw new InvalidDataException("插件下载地址无效。");
        return u;
    }
    internal static Manifest ReadManifest(byte[] json)
    {
        if (json.Length > 65536) throw new InvalidDataException("插件清单过大。");
        Manifest m;
        try { m = JsonSerializer.Deserialize<Manifest>(json) ?? throw new InvalidDataException("插件清单为空。"); }
        catch (JsonException) { throw new InvalidDataException("插件清单格式无效。"); }
        // Version must be exactly three dotted numbers, so "2.0.1" passes and "2.0" fails; size
        // must lie in 1..MaxZip, the hash must be 64 lowercase hex characters and the file map
        // needs 4 to 256 entries.
        if (m.schema != 1 || !Regex.IsMatch(m.version ?? "", @"^\d+\.\d+\.\d+$") ||
            !System.Version.TryParse(m.minimum_assistant_version, out var min) || m.size <= 0 ||
            m.size > MaxZip || !Regex.IsMatch(m.sha256 ?? "", @"\A[a-f0-9]{64}\z") ||
            m.files == null || m.files.Count < 4 || m.files.Count > 256)
            throw new InvalidDataException("插件清单不完整。");
        Trusted(m.url);
        // Rejects a package that requires a newer build of this assembly than the running one.
        if (min > typeof(PluginUpdates).Assembly.GetName().Version)
            throw new InvalidDataException("此插件需要更新同步器，请点击检查更新。");
        // Case-insensitive, so two names differing only by case count as duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.files)
        {
            if (!Regex.IsMatch(f.Key, @"\A[A-Za-z][A-Za-z0-9_-]*\.(lua|toc|tga)\z") ||
                !names.Add(f.Key) || !Regex.IsMatch(f.Value ?? "", @"\A[a-f0-9]{64}\z") ||
                f.Key.Contains("Test", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("插件文件清单无效。");
        }
        return m;
    }
    internal static Package Validate(byte[] json, byte[] zip)
    {
        var manifest = ReadManifest(json);
        // The whole archive's size and hash are checked before the zip is opened.
        if (zip.Length != manifest.size || !Hash(zip).Equals(manifest.sha256, StringComparison.Ordinal))
            throw new InvalidDataException("插件下载校验失败，现有插件未改动。");
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long expanded = 0;
        using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
        {
            // Together with the per-entry membership check, this makes the archive and the
            // manifest name the same set of files.
            if (archive.Entries.Count != manifest.files.Count) throw new InvalidDataException("插件包文件数量不符。");
            foreach (var e in archive.Entries)
            {
                // The upper 16 bits of ExternalAttributes hold a Unix mode, and type 0xa000 marks
                // a symbolic link, which is refused.
                if (!manifest.files.TryGetValue(e.FullName, out var expected) || files.ContainsKey(e.FullName) ||
                    e.Length < 0 || e.Length > MaxExpanded || (expanded += e.Length) > MaxExpanded ||
                    ((e.ExternalAttributes >> 16) & 0xf000) == 0xa000)
                    throw new InvalidDataException("插件包包含无效文件。");
                using var s = e.Open(); using var m = new MemoryStream();
                byte[] b = new byte[65536]; int r;
                while ((r = s.Read(b)) > 0)
                {
                    // Stops once decompressed data would exceed the entry's declared Length, so an
                    // entry cannot grow memory past the checked limits.
                    if (m.Length + r > e.Length) throw new InvalidDataException("插件文件长度不符。");
                    m.Write(b, 0, r);
                }
                var bytes = m.ToArray();
                if (bytes.Length != e.Length || Hash(bytes) != expected) throw new InvalidDataException("插件文件校验失败。");
                files.Add(e.FullName, bytes);
            }
        }
        // These five must exist whatever the manifest lists, because its minimum of four entries
        // does not ensure them.
        string[] required = ["MELTATO.toc", "MeltaToCore.lua", "AuctionArbitrageScanner.lua", "MeltaToWebPrices.lua", "MeltaToDeskHistory.lua"];
        if (required.Any(n => !files.ContainsKey(n))) throw new InvalidDataException("插件包缺少必要文件。");
        var toc = Encoding.UTF8.GetString(files["MELTATO.toc"]);
        // For version 2.0.1 the toc needs "## Version: 2.0.1", the core file G.VERSION = "2.0.1"
        // and the scanner local VERSION = "2.0.1".
        if (Regex.Match(toc, @"(?m)^## Version:\s*([^\r\n]+)").Groups[1].Value.Trim() != manifest.version ||
            !Encoding.UTF8.GetString(files["MeltaToCore.lua"]).Contains("G.VERSION = \"" + manifest.version + "\"") ||
            !Encoding.UTF8.GetString(files["AuctionArbitrageScanner.lua"]).Contains("local VERSION = \"" + manifest.version + "\""))
            throw new InvalidDataException("插件版本不一致。");
        // Each non-blank toc line not starting with # is a file to load and must be in the
        // package.
        foreach (var line in toc.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
            if (!files.ContainsKey(line)) throw new InvalidDataException("插件加载清单缺少文件：" + line);
        foreach (var f in files.Where(f => f.Key.EndsWith(".lua") || f.Key.EndsWith(".toc")))
        {
            var text = Encoding.UTF8.GetString(f.Value);
            if (text.Contains("G.LocalSearchTest") || text.Contains("P.TestActive") ||
                text.Contains("本机测试模式") || text.Contains("real-book-7522"))
                throw new InvalidDataException("插件包含测试内容，已拒绝安装。");
        }
        return new Package(manifest, files);
    }
    internal static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static async Task<byte[]> Download(HttpClient client, Uri uri, long limit,
        CancellationToken token)
    {
        // Reading headers first lets an oversized Content-Length fail before the body; the loop
        // still enforces the limit when that header is absent or wrong.
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("插件下载超过大小限制。");
        using var input = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        byte[] buffer = new byte[65536]; int count;
        while ((count = await input.ReadAsync(buffer, token)) > 0)
        {
            if (output.Length + count > limit) throw new InvalidDataException("插件下载超过大小限制。");
            await output.WriteAsync(buffer.AsMemory(0, count), token);
        }
        return output.ToArray();
    }
    internal static async Task Refresh(bool force = false, CancellationToken token = default) =>
        await RefreshUsing(Client, force, token);
    internal static async Task RefreshUsing(HttpClient client, bool force, CancellationToken token = default)
    {
        // A busy RefreshGate makes this call return without waiting; the return comes before try,
        // so finally never releases a gate this call did not take.
        if ((!force && DateTime.UtcNow < nextCheck) || !RefreshGate.Wait(0)) return;
        try
        {
            byte[] json = await Download(client, new Uri(ManifestUrl), 65536, token);
            var manifest = ReadManifest(json);
            LoadCache();
            // With no cached package the baseline is "1.2.2", so only a higher manifest version
            // leads to the zip download.
            if (!force && VersionValue(manifest.version) <= VersionValue(current?.Info.version ?? "1.2.2"))
            { LastError = null; nextCheck = DateTime.UtcNow.AddHours(6); return; }
            byte[] zip = await Download(client, Trusted(manifest.url), MaxZip, token);
            lock (Games.AddonFilesGate)
            {
                // Rechecked under the lock because current may have changed during the download; a
                // forced refresh of the same version downloads the zip but leaves current and the
                // saved files as they were.
                if (!loaded || current == null ||
                    VersionValue(manifest.version) > VersionValue(current.Info.version))
                {
                    // Validation comes before saving, so a bad package never overwrites the cached
                    // pair.
                    var package = Validate(json, zip);
                    LocalStore.Save("updates/addon/manifest.json", json);
                    LocalStore.Save("updates/addon/package.zip", zip);
                    current = package;
                }
                loaded = true;
            }
            nextCheck = DateTime.UtcNow.AddHours(6); LastError = null;
        }
        catch (HttpRequestException) { LastError = "插件服务器连接超时"; nextCheck = DateTime.UtcNow.AddMinutes(5); }
        catch (OperationCanceledException) { LastError = "插件服务器连接超时"; nextCheck = DateTime.UtcNow.AddMinutes(5); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or ArgumentException)
        { LastError = ex.GetType().Name == nameof(InvalidDataException) ? ex.Message : "插件服务器无法连接"; nextCheck = DateTime.UtcNow.AddMinutes(5); }
        catch { LastError = "插件服务器无法连接"; nextCheck = DateTime.UtcNow.AddMinutes(5); }
        finally { RefreshGate.Release(); }
    }
    internal static void UseForTests(Package package)
    {
        // nextCheck at MaxValue keeps non-forced refreshes from replacing the given package.
        lock (Games.AddonFilesGate) { current = package; loaded = true; nextCheck = DateTime.MaxValue; }
    }
}
