/*
 * Builds a staging directory holding a runtime whose files match a per-file hash manifest, plus
 * the helper application. The runtime comes from one of three sources: the files under an existing
 * root, an embedded "runtimePayload" zip, or archives downloaded from the official host. Prepare
 * tries root first with Matches. If that fails, it falls back to the payload, which is checked
 * against size and sha256 before extraction. Without a payload it downloads each microsoft archive
 * and maps the listed entries into stage through PrepareMicrosoft. Whatever the source, stage is
 * rehashed, then "appPayload" is extracted over it, and any mismatch throws IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>
/// Properties are filled from JSON by Read; files maps a relative path to its expected hash string.
/// </summary>
internal sealed class RuntimePackage {
    public MicrosoftRuntimeArchive[] microsoft { get; set; }
    /// <summary>
    /// Accepts only https on the default port at this one host, with no user info, query or
    /// fragment, and a path naming a Runtime or WindowsDesktop win-x64 zip with a three-part
    /// numeric version.
    /// </summary>
    internal static bool TrustedMicrosoft(Uri uri) {
        return uri.Scheme=="https" && uri.Host=="builds.dotnet.microsoft.com" && uri.IsDefaultPort
            && uri.UserInfo.Length==0 && uri.Query.Length==0 && uri.Fragment.Length==0
            && System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath,
                @"^/dotnet/(Runtime|WindowsDesktop)/[0-9]+\.[0-9]+\.[0-9]+/(dotnet-runtime|windowsdesktop-runtime)-[0-9]+\.[0-9]+\.[0-9]+-win-x64\.zip$");
    }
    /// <summary>
    /// The download callback returns a local zip path. Every archive is checked by length and then
    /// by digest before anything is extracted from it.
    /// </summary>
    internal async Task PrepareMicrosoft(string stage,Action<string> status,Func<MicrosoftRuntimeArchive,Task<string>> download) {
        status=OperationProgress.OnContext(status);
        if(microsoft==null||microsoft.Length==0)throw new IOException("缺少微软运行环境下载配置");
        // Shared across all archives, so a files key supplied by two entries, even in different
        // archives, is rejected.
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var archive in microsoft) {
            var zip=await download(archive);
            if(new FileInfo(zip).Length!=archive.size)throw new IOException("微软运行环境校验失败，原安装未修改");
            if(await Task.Run(()=>OperationProgress.Digest(zip,status,"校验微软运行环境包"))!=archive.sha256)throw new IOException("微软运行环境校验失败，原安装未修改");
            await Task.Run(()=>{ using(var z=ZipFile.OpenRead(zip)) {
                // Missing entries count as zero toward the progress total; the loop then rejects
                // them.
                var extract=new OperationProgress("解压运行环境", archive.entries.Sum(pair=>z.GetEntry(pair.Value)==null?0:z.GetEntry(pair.Value).Length), status, false);
                foreach(var pair in archive.entries) {
                    // The target key must belong to the manifest and must not have been written
                    // already.
                    if(!files.ContainsKey(pair.Key) || !seen.Add(pair.Key))throw new IOException("运行环境文件映射无效");
                    var target=InstallFiles.Child(stage,pair.Key); var entry=z.GetEntry(pair.Value);
                    if(entry==null)throw new IOException("微软运行环境缺少所需文件");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)); using(var input=entry.Open()) using(var output=File.Create(target)) extract.Copy(input,output);
                }
            }});
        }
        // Together with the uniqueness check, an equal count means every manifest key was written
        // exactly once; Matches then verifies the content.
        if(seen.Count!=files.Count)throw new IOException("微软运行环境文件校验失败，原安装未修改");
        if(!await Task.Run(()=>Matches(stage,status)))throw new IOException("微软运行环境文件校验失败，原安装未修改");
    }
    private async Task<string> DownloadMicrosoft(MicrosoftRuntimeArchive archive,Action<string> status) {
        var uri=new Uri(archive.url);
        if(!TrustedMicrosoft(uri))throw new IOException("微软运行环境下载地址无效");
        // Sets the protocol process-wide for ServicePointManager.
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        // The cache name is derived from the expected hash, so Prepare can find and delete the
        // same file afterwards.
        var target=InstallFiles.Child(PackageDownload.RuntimeCache,"runtime-"+archive.sha256+".part");
        // Redirects are off, so the request cannot leave the URL that TrustedMicrosoft approved.
        using(var handler=new HttpClientHandler{AllowAutoRedirect=false}) using(var http=new HttpClient(handler)) {
            http.Timeout=Timeout.InfiniteTimeSpan;
            // The label shows position and count, e.g. the second of three archives gives 2/3.
            await PackageDownload.Fetch(http,uri,target,archive.size,archive.sha256,status,"下载运行环境 "+(Array.IndexOf(this.microsoft,archive)+1)+"/"+this.microsoft.Length+" · 微软官方",6,30000,2000);
        }
        return target;
    }
    public string url { get; set; }
    public string sha256 { get; set; }
    public long size { get; set; }
    public string version { get; set; }
    public Dictionary<string,string> files { get; set; }
    internal static RuntimePackage Read(Stream stream) {
        using(var reader=new StreamReader(stream)) return new JavaScriptSerializer().Deserialize<RuntimePackage>(reader.ReadToEnd());
    }
    /// <summary>
    /// Hashes each manifest file under root. It returns false on the first missing file, hash
    /// mismatch or IOException.
    /// </summary>
    internal bool Matches(string root, Action<string> status=null) {
        var progress=new OperationProgress("校验运行环境文件", files.Sum(pair=>{ var path=InstallFiles.Child(root,pair.Key); return File.Exists(path)?new FileInfo(path).Length:0; }), status, false);
        foreach(var pair in files) {
            var path=InstallFiles.Child(root,pair.Key);
            try {
                if(!File.Exists(path)||progress.Hash(path)!=pair.Value)return false;
            } catch(IOException) { return false; }
        }
        // An empty manifest yields false, so it never counts as a complete runtime.
        return files.Count>0;
    }
    private static void Extract(string zip,string stage,Action<string> status) {
        using(var archive=ZipFile.OpenRead(zip)) {
            var progress=new OperationProgress("解压程序文件", archive.Entries.Sum(e=>e.Length), status, false);
            foreach(var e in archive.Entries) {
                // Entries ending in '/' are directories and produce no file.
                if(e.FullName.EndsWith("/"))continue;
                var target=InstallFiles.Child(stage, e.FullName.Replace('/',Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using(var input=e.Open()) using(var output=File.Create(target)) progress.Copy(input,output);
            }
        }
    }
    /// <summary>
    /// Does nothing when an offline payload exists. Otherwise it clears the cache and downloads the
    /// archives one after another.
    /// </summary>
    internal async Task PreDownload(Func<string,Stream> resource,Action<string> status) {
        using(var payload=resource("runtimePayload")) {
            if(payload!=null)return;
            status=OperationProgress.OnContext(status);
            if(microsoft==null||microsoft.Length==0)throw new IOException("缺少微软运行环境下载配置");
            PackageDownload.CleanRuntimeCache(PackageDownload.RuntimeCache, null);
        }
        foreach(var archive in microsoft) await DownloadMicrosoft(archive,status);
    }
    internal async Task Prepare(string root,string stage,string zip,Func<string,Stream> resource,Action<string> status) {
        status=OperationProgress.OnContext(status);
        status("正在校验本地专用运行环境…");
        if(await Task.Run(()=>Matches(root,status))) {
            status("运行环境完整，正在复用；仅更新助手程序…");
            await Task.Run(()=>{
                // Safe to read lengths directly here because Matches has just confirmed every file
                // exists.
                var progress=new OperationProgress("复用本地运行环境", files.Sum(pair=>new FileInfo(InstallFiles.Child(root,pair.Key)).Length), status, false);
                foreach(var pair in files) {
                    var target=InstallFiles.Child(stage,pair.Key); Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using(var input=File.OpenRead(InstallFiles.Child(root,pair.Key))) using(var output=File.Create(target)) progress.Copy(input,output);
                }
            });
        } else {
            using(var payload=resource("runtimePayload")) {
                if(payload!=null) {
                    status("正在从离线包恢复专用运行环境…");
                    // The payload is only copied at this point; it is verified against size and
                    // sha256 further down.
                    await Task.Run(()=>{ using(var output=File.Create(zip)) new OperationProgress("读取安装包", payload.Length, status, false).Copy(payload,output); });
                }
                else {
                    status("运行环境缺失、损坏或版本变化，正在下载…");
                    PackageDownload.CleanRuntimeCache(PackageDownload.RuntimeCache,null);
                    await PrepareMicrosoft(stage,status,archive=>DownloadMicrosoft(archive,status));
                    // Cached downloads are removed once their contents are in stage; deletion
                    // failures are ignored.
                    foreach(var archive in microsoft) { try { File.Delete(InstallFiles.Child(PackageDownload.RuntimeCache,"runtime-"+archive.sha256+".part")); } catch(IOException) {} }
                }
            }
            // When zip exists, it must match the top-level size and sha256 before it is extracted.
            if(File.Exists(zip)) {
                if(new FileInfo(zip).Length!=size||await Task.Run(()=>OperationProgress.Digest(zip,status,"校验运行环境包"))!=sha256) throw new IOException("运行环境校验失败，原安装未修改");
                await Task.Run(()=>Extract(zip,stage,status));
            }
        }
        // Runs for every source, including reuse, so stage is always rehashed before the
        // application goes in.
        if(!await Task.Run(()=>Matches(stage,status))) throw new IOException("运行环境文件校验失败，原安装未修改");
        status("正在安装助手程序…");
        // Reuses the zip path, so the application package overwrites the runtime archive.
        using(var payload=resource("appPayload")) await Task.Run(()=>{ using(var appZip=File.Create(zip)) new OperationProgress("读取安装包", payload.Length, status, false).Copy(payload,appZip); });
        await Task.Run(()=>Extract(zip,stage,status));
        // Both executables must exist after extraction, or preparation fails.
        if(!File.Exists(InstallFiles.Child(stage,"runtime/ValsaVio.exe"))||!File.Exists(InstallFiles.Child(stage,"ValsaVio.exe"))) throw new IOException("助手程序包不完整");
    }
}
