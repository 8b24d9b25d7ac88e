/*
 * Keeps the assistant's local state and installs the game add-on. LocalStore loads settings JSON
 * from a data folder beside the installation. It adds queued scan files parsed by ScanReader,
 * normalizes game folders through Games, and writes settings back atomically. A sequence number on
 * each write stops an older snapshot from replacing a newer one. Games finds client folders named
 * _forever_, reads the installed add-on version, and checks add-on files against bundled bytes.
 * While the client runs it installs file by file; otherwise it stages a directory and swaps it in,
 * with add-on file work serialized on AddonFilesGate.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
namespace GarsaNia;
internal static class LocalStore {
    /// <summary>
    /// saveSequence is bumped by every Save and SaveAsync call; writtenSequence is the sequence of
    /// the last settings write that completed, read and set only under saveLock.
    /// </summary>
    private static long saveSequence,writtenSequence;private static readonly object saveLock=new();
    /// <summary>
    /// Root is computed once, when the type is initialized, while the other paths here are
    /// recomputed on each access.
    /// </summary>
    internal static string Root=Path.Combine(InstallRoot,"data");
    internal static string InstallRoot=>InstallFiles.RootForExecutable(System.Reflection.Assembly.GetEntryAssembly()!.Location);
    internal static string StartupExecutable=>Path.Combine(InstallRoot,"ValsaVio.exe");
    /// <summary>
    /// True only when the per-user Run value GarsaNiaAssistant equals the quoted StartupExecutable
    /// path followed by " --tray", ignoring case; a missing key, a missing value or any other
    /// command line gives false.
    /// </summary>
    internal static bool AutoStartEnabled{get{using var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");return string.Equals(key?.GetValue("GarsaNiaAssistant") as string,"\""+StartupExecutable+"\" --tray",StringComparison.OrdinalIgnoreCase);}}
    internal static string Queue=>Path.Combine(Root,"queue");
    /// <summary>
    /// Load ends by calling Save, so the caller gets a normalized object and the settings file on
    /// disk matches it.
    /// </summary>
    internal static Preferences Load(){
        Directory.CreateDirectory(Queue);var file=Path.Combine(Root,"settings.json");
        // A missing file gives defaults, and so does a file holding the JSON literal null. Any
        // read or parse failure becomes InvalidDataException instead of defaults, so the Save at
        // the end of Load never replaces a damaged file.
        Preferences value;try{value=File.Exists(file)?JsonSerializer.Deserialize<Preferences>(File.ReadAllText(file))??new Preferences():new Preferences();}
        catch{throw new InvalidDataException("本机配置无法读取。请保留文件并联系平台，避免覆盖待上传数据。");}
        // The stored auto-start flag is always replaced by the live registry state.
        value.AutoStart=AutoStartEnabled;
        // known holds every tracked id, so each queued file adds at most one transfer.
        var known=value.Transfers.Select(t=>t.Id).ToHashSet();
        foreach(var path in Directory.EnumerateFiles(Queue,"*.lua"))
        {
            InstallFiles.Checkpoint?.Invoke();
            // Files over 15 MiB are skipped without being read and stay in the queue folder.
            if(new FileInfo(path).Length>15*StorageBudget.MiB)continue;
            var id=Path.GetFileNameWithoutExtension(path);
            // Ids already completed are skipped too, so a finished upload whose file still exists
            // is not queued again.
            if(known.Contains(id)||value.CompletedReceipts.ContainsKey(id))continue;
            // Only the first scan table in a file is used. An empty parse yields a default tuple
            // whose Transfer is null, and a table whose hash differs from the file name is
            // rejected. For example, abc.lua whose first table hashes to def is ignored.
            var parsed=ScanReader.Parse(File.ReadAllText(path)).FirstOrDefault();
            if(parsed.Transfer==null||parsed.Transfer.Id!=id)continue;
            value.Transfers.Add(parsed.Transfer);known.Add(id);
        }
        // ToArray snapshots the list because it grows inside the loop. A stored folder such as
        // D:\Game\_classic_ leads to D:\Game\_forever_ being added when that sibling passes
        // IsClient. ForgetOtherFolders then drops the non-_forever_ original.
        foreach(var folder in value.GameFolders.ToArray().Where(p=>!Games.IsForeverFolder(p)))
        {
            var parent=Directory.GetParent(folder);if(parent==null)continue;
            var forever=Path.Combine(parent.FullName,"_forever_");if(Games.IsClient(forever))value.GameFolders.Add(forever);
        }
        Games.ForgetOtherFolders(value);
        Save(value);
        return value;
    }
    /// <summary>
    /// The bytes go to a .tmp sibling that is then renamed over the target, so readers see either
    /// the old or the new full content. The relative path is resolved under Root through
    /// InstallFiles.Child.
    /// </summary>
    internal static void Save(string relative,byte[] bytes){var file=InstallFiles.Child(Root,relative);Directory.CreateDirectory(Path.GetDirectoryName(file)!);InstallFiles.NoLinks(file+".tmp");File.WriteAllBytes(file+".tmp",bytes);File.Move(file+".tmp",file,true);}
    internal static void Save(Preferences preferences){
        Games.ForgetOtherFolders(preferences);
        // The sequence is taken at call time, so it orders this write against every other Save and
        // SaveAsync call.
        var seq=Interlocked.Increment(ref saveSequence);
        WriteSettings(Root,JsonSerializer.Serialize(preferences),seq);
    }
    /// <summary>
    /// Serialization and the Root lookup happen on the caller's thread, so later edits to
    /// preferences do not reach this write; only the disk write runs on the thread pool.
    /// </summary>
    internal static Task SaveAsync(Preferences preferences){
        Games.ForgetOtherFolders(preferences);
        var seq=Interlocked.Increment(ref saveSequence);
        var root=Root;
        var json=JsonSerializer.Serialize(preferences);
        return Task.Run(()=>WriteSettings(root,json,seq));
    }
    private static void WriteSettings(string root,string json,long seq){
        lock(saveLock)
        {
            // Pool tasks can run out of order. If SaveAsync takes 5 and Save then takes 6 and
            // writes first, task 5 finds 5<6 and returns without writing.
            if(seq<writtenSequence)return;
            Directory.CreateDirectory(InstallFiles.Child(root,"queue"));
            var file=InstallFiles.Child(root,"settings.json");
            InstallFiles.NoLinks(file+".tmp");
            // Opening with FileShare.None throws IOException while another handle holds the file,
            // so the write stops before the temp file is renamed over it.
            if(File.Exists(file))using(new FileStream(file,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}// a rename under Mono ignores a file held open elsewhere
            File.WriteAllText(file+".tmp",json,System.Text.Encoding.UTF8);File.Move(file+".tmp",file,true);
            // This is set only after the rename succeeds. If a write throws, writtenSequence keeps
            // its old value and an older pending save can still write.
            writtenSequence=seq;
        }
    }
    /// <summary>
    /// Encrypts with DPAPI in CurrentUser scope with no extra entropy and returns Base64; only the
    /// same Windows user can Unprotect it. Unprotect throws FormatException on bad Base64 and
    /// CryptographicException on data it cannot decrypt.
    /// </summary>
    internal static string Protect(string token)=>Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(token),null,DataProtectionScope.CurrentUser));
    internal static string Unprotect(string token)=>System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(token),null,DataProtectionScope.CurrentUser));
}

internal static class ScanReader {
    /// <summary>
    /// Matches ["key"] = "value" and returns the value, or an empty string when the key is absent
    /// or the value contains a quote or backslash. A match running past 2 seconds throws
    /// RegexMatchTimeoutException.
    /// </summary>
    internal static string Field(string table,string key)=>System.Text.RegularExpressions.Regex.Match(table,"\\[\""+System.Text.RegularExpressions.Regex.Escape(key)+"\"\\]\\s*=\\s*\"([^\"\\\\]*)\"",System.Text.RegularExpressions.RegexOptions.None,TimeSpan.FromSeconds(2)).Groups[1].Value;
    /// <summary>
    /// Returns 0 when the key is absent, its value is not digits, or the digits overflow a long.
    /// </summary>
    internal static long Number(string table,string key)=>long.TryParse(System.Text.RegularExpressions.Regex.Match(table,"\\[\""+System.Text.RegularExpressions.Regex.Escape(key)+"\"\\]\\s*=\\s*(\\d+)",System.Text.RegularExpressions.RegexOptions.None,TimeSpan.FromSeconds(2)).Groups[1].Value,out var value)?value:0;
    internal static IEnumerable<(Transfer Transfer,string Scan)> Parse(string text)
    {
        foreach(System.Text.RegularExpressions.Match match in Tables.Matches(text))
        {
            // Tables without a market or with a zero or missing timestamp are dropped.
            var table=match.Value;var market=Field(table,"market");var time=Number(table,"timestamp");if(market.Length==0||time==0)continue;
            var data=Field(table,"data");
            // The id is the 64-character lowercase hex SHA-256 of market|timestamp|data. The same
            // scan always yields the same id, which LocalStore.Load compares with queue file
            // names.
            var id=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(market+"|"+time+"|"+data))).ToLowerInvariant();
            // listingCount is clamped to int.MaxValue before the cast. The second element wraps
            // this one table in a minimal AuctionArbitrageDB scans document.
            yield return(new Transfer{Id=id,Market=market,Timestamp=time,Count=(int)Math.Min(int.MaxValue,Number(table,"listingCount"))},"AuctionArbitrageDB = { [\"scans\"] = { "+table+" } }");
        }
    }
    /// <summary>
    /// Matches innermost brace pairs with no nested braces that contain a ["data"] = "..." string
    /// entry.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Tables=new(@"\{[^{}]*\[""data""\]\s*=\s*""[^""\\]*""[^{}]*\}",System.Text.RegularExpressions.RegexOptions.Compiled,TimeSpan.FromSeconds(10));
}

internal static class Games {
    internal static string AddonDirectory(string folder)=>Path.Combine(folder,"Interface","AddOns");
    /// <summary>
    /// Accepts only an existing AddOns folder whose parent is Interface and whose grandparent ends
    /// in _forever_, and returns that grandparent; for example X\_forever_\Interface\AddOns gives
    /// X\_forever_.
    /// </summary>
    internal static string ClientFromAddons(string path) {
        var full=new DirectoryInfo(Path.GetFullPath(path));
        if(!full.Exists||!full.Name.Equals("AddOns",StringComparison.OrdinalIgnoreCase)||full.Parent==null||!full.Parent.Name.Equals("Interface",StringComparison.OrdinalIgnoreCase)||full.Parent.Parent==null)throw new InvalidDataException("请选择游戏的 Interface\\AddOns 文件夹，不要选择其中的 MELTATO 文件夹。");
        if(!IsForeverFolder(full.Parent.Parent.FullName))throw new InvalidDataException("仅支持无限正式服 _forever_\\Interface\\AddOns 目录。");
        return full.Parent.Parent.FullName;
    }
    internal static bool IsClient(string folder) {
        // The folder must be named _forever_ and contain at least one client marker: an AddOns
        // folder, an app bundle, an executable or WTF\Account.
        return IsForeverFolder(folder)&&(Directory.Exists(AddonDirectory(folder))||Directory.Exists(Path.Combine(folder,"World of Warcraft.app"))||Directory.Exists(Path.Combine(folder,"World of Warcraft Classic.app"))||File.Exists(Path.Combine(folder,"WowClassic.exe"))||File.Exists(Path.Combine(folder,"Wow.exe"))||Directory.Exists(Path.Combine(folder,"WTF","Account")));
    }
    internal static IEnumerable<string> Find(IEnumerable<string>? knownFolders=null)
    {
        var roots=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var programFiles in new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)})roots.Add(Path.Combine(programFiles,"World of Warcraft"));
        foreach(var disk in new[]{"C:\\","D:\\","E:\\"})foreach(var folder in new[]{"World of Warcraft",@"Games\World of Warcraft",@"Games\WoW",@"Battle.net\World of Warcraft"})roots.Add(Path.Combine(disk,folder));
        foreach(var hive in new[]{Microsoft.Win32.Registry.LocalMachine,Microsoft.Win32.Registry.CurrentUser})foreach(var key in new[]{@"SOFTWARE\Blizzard Entertainment\World of Warcraft",@"SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft"}){using var registry=hive.OpenSubKey(key);if(registry?.GetValue("InstallPath") is string installed)roots.Add(installed);}
        // Each known folder and its parent become roots, so a stored _forever_ folder is found
        // directly and its parent's _forever_ child is found as well.
        foreach(var path in knownFolders??Enumerable.Empty<string>()){roots.Add(path);var parent=Directory.GetParent(path);if(parent!=null)roots.Add(parent.FullName);}
        var games=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each root is tested itself and through its _forever_ child; the case-insensitive set
        // removes duplicates.
        foreach(var root in roots){if(IsClient(root))games.Add(root);foreach(var suffix in new[]{"_forever_"})if(IsClient(Path.Combine(root,suffix)))games.Add(Path.Combine(root,suffix));}
        return OrderFolders(games);
    }
    /// <summary>
    /// Backslashes become slashes so Windows-style paths split the same on any platform, and a
    /// trailing separator is trimmed: C:\Game\_forever_\ gives _forever_.
    /// </summary>
    internal static bool IsForeverFolder(string folder)=>!string.IsNullOrWhiteSpace(folder)&&Path.GetFileName(Path.TrimEndingDirectorySeparator(folder.Replace('\\','/'))).Equals("_forever_",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Distinct keeps the first spelling of case-insensitive duplicates before sorting.
    /// </summary>
    internal static List<string> OrderFolders(IEnumerable<string> folders)=>folders.Where(IsForeverFolder).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToList();
    internal static void ForgetOtherFolders(Preferences settings)
    {
        settings.GameFolders=OrderFolders(settings.GameFolders);
        if(!IsForeverFolder(settings.PreferredGameFolder))settings.PreferredGameFolder="";
        // Keys are copied with ToArray first because the dictionary is changed inside the loop.
        foreach(var key in settings.HistoryReceipts.Keys.Where(p=>!IsForeverFolder(p)).ToArray())settings.HistoryReceipts.Remove(key);
    }
    internal static string? DefaultFolder(IEnumerable<string> folders,string preferred)
    {
        var ordered=OrderFolders(folders);
        // Returns the preferred folder as stored in the list if present, else the first sorted
        // folder, or null when none qualify.
        return ordered.FirstOrDefault(p=>p.Equals(preferred,StringComparison.OrdinalIgnoreCase))??ordered.FirstOrDefault();
    }
    internal static IEnumerable<string> Files(string folder)
    {
        if(!IsForeverFolder(folder))yield break;
        var account=Path.Combine(folder,"WTF","Account");if(!Directory.Exists(account))yield break;
        // Lazy: for each account folder it yields MELTATO.lua, then AuctionArbitrageScanner.lua,
        // whenever they exist in SavedVariables.
        foreach(var dir in Directory.EnumerateDirectories(account))foreach(var name in new[]{"MELTATO.lua","AuctionArbitrageScanner.lua"}){var file=Path.Combine(dir,"SavedVariables",name);if(File.Exists(file))yield return file;}
    }
    /// <summary>
    /// Returns the toc's Version text, or a fixed not-installed or unknown-version text;
    /// ParseVersion rejects both, so NewerInstalled is then false.
    /// </summary>
    internal static string PluginStatus(string folder) {
        var toc=Path.Combine(folder,"Interface","AddOns","MELTATO","MELTATO.toc");
        if(!File.Exists(toc))return "未安装";
        var match=System.Text.RegularExpressions.Regex.Match(File.ReadAllText(toc),@"## Version:\s*([^\r\n]+)");
        return match.Success?match.Groups[1].Value.Trim():"版本未知";
    }
    internal static string[] PluginFiles=>PluginUpdates.Files;
    internal static string LatestPluginVersion=>PluginUpdates.Version;
    internal static bool NewerInstalled(string folder) {
        var installed=ParseVersion(PluginStatus(folder));var latest=ParseVersion(LatestPluginVersion);
        // Installed 1.2.0 against latest 1.2.0-test3 compares channels int.MaxValue and 3, giving
        // true; installed 1.2.0-test2 against 1.2.0-test3 gives false.
        return installed != null&&latest != null&&(installed.Value.Version>latest.Value.Version||installed.Value.Version==latest.Value.Version&&installed.Value.Channel>latest.Value.Channel);
    }
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,DateTime> verifiedPlugins=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A passed check counts as verified for 90 seconds.
    /// </summary>
    internal static bool WasPluginVerified(string folder) =>verifiedPlugins.TryGetValue(folder,out var at)&&DateTime.UtcNow-at<TimeSpan.FromSeconds(90);
    internal static bool PluginMatches(string folder) {
        // The old stamp is removed first so a failed check leaves the folder unverified.
        verifiedPlugins.TryRemove(folder,out _);
        bool result; lock(AddonFilesGate)result=CheckPluginFiles(folder);
        if(result)verifiedPlugins[folder]=DateTime.UtcNow;return result;
    }
    private static bool CheckPluginFiles(string folder) {
        var target=Path.Combine(folder,"Interface","AddOns","MELTATO");
        if(!PluginUpdates.Available)return ExistingPluginUsable(folder);
        if(!File.Exists(Path.Combine(target,"MeltaToWebPrices.lua"))||!File.Exists(Path.Combine(target,"MeltaToDeskHistory.lua")))return false;
        // A newer installed version cannot be compared with the bundled bytes. Instead every
        // bundled name must exist, and both code files must carry the toc's version string.
        if(NewerInstalled(folder)) {
            if(PluginFiles.Any(name=>!File.Exists(Path.Combine(target,name))))return false;
            var expected=PluginStatus(folder);
            return File.ReadAllText(Path.Combine(target,"MeltaToCore.lua")).Contains("G.VERSION = \""+expected+"\"")&&File.ReadAllText(Path.Combine(target,"AuctionArbitrageScanner.lua")).Contains("local VERSION = \""+expected+"\"");
        }
        // Otherwise every bundled file must be byte-identical to the copy in Assets.
        foreach(var name in PluginFiles) {
            var installed=Path.Combine(target,name);
            if(!File.Exists(installed)||!File.ReadAllBytes(installed).SequenceEqual(Assets.PluginBytes(name)))return false;
        }
        return true;
    }
    private static bool ExistingPluginUsable(string folder) {
        try {
            // Each non-comment toc line must be a bare file name that exists in the add-on folder.
            // An IOException such as a missing toc gives false, while other exceptions propagate.
            var target=Path.Combine(folder,"Interface","AddOns","MELTATO");var names=File.ReadAllLines(Path.Combine(target,"MELTATO.toc")).Select(l=>l.Trim()).Where(l=>l.Length>0&&!l.StartsWith('#'));
            return File.Exists(Path.Combine(target,"MeltaToCore.lua"))&&File.Exists(Path.Combine(target,"AuctionArbitrageScanner.lua"))&&names.All(n=>n==Path.GetFileName(n)&&File.Exists(Path.Combine(target,n)));
        }catch(IOException) {return false;}
    }
    /// <summary>
    /// A process whose name cannot be read counts as a running client.
    /// </summary>
    internal static Func<bool> ClientRunning=() => {
        foreach(var process in Process.GetProcesses()) {
            using(process) {
                try {
                    if(process.ProcessName.StartsWith("Wow",StringComparison.OrdinalIgnoreCase)||process.ProcessName.Contains("World of Warcraft",StringComparison.OrdinalIgnoreCase))return true;
                } catch {return true;}
            }
        }
        return false;
    };
    /// <summary>
    /// Set when files were replaced while the client ran; ClearReloadAfterExit clears it once no
    /// client process is seen.
    /// </summary>
    internal static bool ReloadRequired {get;private set;}
    internal static readonly object AddonFilesGate=new();
    internal static void ClearReloadAfterExit() {if(ReloadRequired&&!ClientRunning())ReloadRequired=false;}
    internal static (Version Version,int Channel)? ParseVersion(string value) {
        // 1.4.2 gives (1.4.2, int.MaxValue) and 1.4.2-test5 gives (1.4.2, 5), so a release
        // outranks every test build of the same version; anything else gives null.
        var match=System.Text.RegularExpressions.Regex.Match(value,@"^(\d+\.\d+\.\d+)(?:-test(\d+))?$");
        return match.Success&&Version.TryParse(match.Groups[1].Value,out var parsed)?(parsed,match.Groups[2].Success?int.Parse(match.Groups[2].Value):int.MaxValue):null;
    }
    private static void InstallWithReload(string folder) {
        if(NewerInstalled(folder)) {
            if(!PluginMatches(folder))throw new InvalidDataException("已安装更高版本插件，请使用新版助手修复。");
            return;
        }
        var targetPath=Path.Combine(folder,"Interface","AddOns","MELTATO");
        // Walks from the target up to the drive root and refuses if any existing ancestor is a
        // reparse point.
        for(var current=new DirectoryInfo(targetPath);current!=null;current=current.Parent)
            if(current.Exists&&(current.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("插件目录包含链接，无法安全安装。");
        var targetNames=PluginFiles.Concat(new[]{"MeltaToDeskHistory.lua","MeltaToWebPrices.lua"}).Distinct().ToArray();
        foreach(var name in targetNames){
            var file=Path.Combine(targetPath,name);
            if(File.Exists(file)&&(File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException("插件文件包含链接，无法安全安装。");
        }
        Directory.CreateDirectory(targetPath);
        // Maps each replaced path to its previous bytes, or to null when the file was new, for
        // rollback.
        var changed=new Dictionary<string,byte[]?>();
        try
        {
            foreach(var name in targetNames)
            {
                // The two data files are written only when absent, so existing user data is kept.
                if((name=="MeltaToDeskHistory.lua"||name=="MeltaToWebPrices.lua")&&File.Exists(Path.Combine(targetPath,name)))continue;
                var destination=Path.Combine(targetPath,name);
                var bytes=Assets.PluginBytes(name);
                var existing=File.Exists(destination)?File.ReadAllBytes(destination):null;
                if(existing==null||!existing.SequenceEqual(bytes))
                {
                    ReplaceAddonFile(destination,bytes);
                    changed[destination]=existing;
                }
            }
            if(!PluginMatches(folder))throw new IOException("插件更新校验失败。");
        }
        catch
        {
            // Rollback deletes files that were new and restores replaced ones, then rethrows.
            foreach(var item in changed)
                if(item.Value==null)File.Delete(item.Key);else ReplaceAddonFile(item.Key,item.Value);
            throw;
        }
        if(changed.Count>0)ReloadRequired=true;
    }
    private static void ReplaceAddonFile(string path,byte[] bytes)
    {
        // A fresh GUID per call makes the temp name unique, and finally removes the temp file if
        // the move did not happen.
        var temp=path+".meltato-update-"+Guid.NewGuid().ToString("N");
        try{File.WriteAllBytes(temp,bytes);File.Move(temp,path,true);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    internal static bool NeedsMigration(string folder)=>Directory.Exists(Path.Combine(folder,"Interface","AddOns","AuctionArbitrageScanner"));
    internal static void Install(string folder) {
        // The lock is held during the whole install; the nested lock in PluginMatches is taken
        // again by the same thread, which C# monitors allow.
        lock(AddonFilesGate){if(!PluginUpdates.Available)throw new InvalidDataException("请联网下载插件后再安装。");InstallCore(folder);}
    }
    private static void InstallCore(string folder) {
        if(!IsClient(folder))throw new InvalidDataException("请选择游戏客户端目录，不是扫描文件目录。");
        if(!IsForeverFolder(folder))throw new InvalidDataException("仅支持 _forever_ 无限正式服目录。");
        // A running client gets in-place file replacement instead of the directory swap below.
        if(ClientRunning()){InstallWithReload(folder);return;}
        var target=Path.Combine(folder,"Interface","AddOns","MELTATO");
        var legacyDir=Path.Combine(folder,"Interface","AddOns","AuctionArbitrageScanner");
        var keepingInstalled=NewerInstalled(folder);
        if(keepingInstalled&&!PluginMatches(folder))throw new InvalidDataException("已安装更高版本插件，但文件不完整。请使用新版助手修复。");
        // A timestamp plus a GUID gives each install its own backup folder.
        var transaction=Path.Combine(folder,"MeltaToAddonBackups",DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(transaction);
        var staged=Path.Combine(transaction,"staged-MELTATO");Directory.CreateDirectory(staged);
        // The staged folder receives the full bundled set; the two data files are copied from the
        // current install when present, else taken from the bundle.
        if(!keepingInstalled){
            foreach(var name in PluginFiles)
                File.WriteAllBytes(Path.Combine(staged,name),Assets.PluginBytes(name));
            var previousHistory=Path.Combine(target,"MeltaToDeskHistory.lua");if(File.Exists(previousHistory))File.Copy(previousHistory,Path.Combine(staged,"MeltaToDeskHistory.lua"));else File.WriteAllBytes(Path.Combine(staged,"MeltaToDeskHistory.lua"),Assets.PluginBytes("MeltaToDeskHistory.lua"));
            var previousWeb=Path.Combine(target,"MeltaToWebPrices.lua");if(File.Exists(previousWeb))File.Copy(previousWeb,Path.Combine(staged,"MeltaToWebPrices.lua"));else File.WriteAllBytes(Path.Combine(staged,"MeltaToWebPrices.lua"),Assets.PluginBytes("MeltaToWebPrices.lua"));
        }
        var wtf=Path.Combine(folder,"WTF","Account");
        // Old saved variables are copied to the new name only when that name does not exist. The
        // copy goes through a temp file checked byte for byte before the move, and the old file is
        // left in place.
        if(Directory.Exists(wtf))foreach(var account in Directory.EnumerateDirectories(wtf)){var vars=Path.Combine(account,"SavedVariables");foreach(var extension in new[]{".lua",".lua.bak"}){var old=Path.Combine(vars,"AuctionArbitrageScanner"+extension);var next=Path.Combine(vars,"MELTATO"+extension);if(File.Exists(old)&&!File.Exists(next)){var temp=next+".meltato-migration";File.Copy(old,temp,true);if(!File.ReadAllBytes(old).SequenceEqual(File.ReadAllBytes(temp)))throw new IOException("旧插件数据迁移校验失败，原文件已保留。");File.Move(temp,next);}}}
        // Checked again right before the swap, since the client may start while files are staged.
        if(ClientRunning())throw new IOException("检测到游戏启动，请退出游戏后重试插件更新。");
        var oldTarget=Path.Combine(transaction,"previous-MELTATO");var installed=false;var legacyMoved=false;
        try{
            if(!keepingInstalled){
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The current add-on folder is moved into the backup folder before the staged one
                // takes its place.
                if(Directory.Exists(target))Directory.Move(target,oldTarget);
                Directory.Move(staged,target);installed=true;
            }
            if(!PluginMatches(folder))throw new IOException("MELTATO 插件文件校验失败。");
            if(Directory.Exists(legacyDir)){Directory.Move(legacyDir,Path.Combine(transaction,"AuctionArbitrageScanner"));legacyMoved=true;}
        }catch{
            // Rollback undoes the steps in reverse: the legacy folder returns, the failed install
            // moves aside, and the previous folder is restored.
            if(legacyMoved)Directory.Move(Path.Combine(transaction,"AuctionArbitrageScanner"),legacyDir);
            if(installed&&Directory.Exists(target))Directory.Move(target,Path.Combine(transaction,"failed-MELTATO"));
            if(Directory.Exists(oldTarget)&&!Directory.Exists(target))Directory.Move(oldTarget,target);
            throw;
        }
        // Before the recursive delete, any reparse point inside the backup folder stops the
        // cleanup and leaves the backup on disk.
        if(Directory.EnumerateFileSystemEntries(transaction,"*",SearchOption.AllDirectories).Any(p=>(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0))
            throw new IOException("插件备份中包含链接，已保留原文件。");
        Directory.Delete(transaction,true);
        // The MeltaToAddonBackups parent is removed once empty.
        if(!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(transaction)!).Any())Directory.Delete(Path.GetDirectoryName(transaction)!);
        // The client folder's full path is added to installed-games.txt under Root once, compared
        // ignoring case.
        var file=Path.Combine(LocalStore.Root,"installed-games.txt");
        var games=File.Exists(file)?File.ReadAllLines(file).ToList():new List<string>();
        if(!games.Contains(Path.GetFullPath(folder),StringComparer.OrdinalIgnoreCase)){games.Add(Path.GetFullPath(folder));File.WriteAllLines(file,games);}
    }
}
