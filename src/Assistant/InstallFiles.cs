/*
 * Installs, updates and migrates the assistant's files on disk. Path helpers (Full, Same, Child,
 * NoLinks) resolve paths against a root and reject reparse points before Walk, DeleteTree,
 * CopyTree and Migrate touch any file. Before files are replaced, WaitForUpdateTarget and
 * RequestExit make a running instance exit through a named mutex and stop event. Migrate moves
 * settings and queued scans from a legacy folder into the install's data folder, merging settings
 * via MergeSettings and comparing SHA-256 digests before deleting each source. Checkpoint is a
 * per-thread callback run at each traversal step and each migrated file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
internal static class InstallFiles
{
 /// <summary>
 /// Each thread sees its own value, and null means no callback; an exception thrown from it stops a
 /// walk, delete or migration part way.
 /// </summary>
 [ThreadStatic] internal static Action Checkpoint;
 /// <summary>
 /// Installed returns true only when the marker file's first line equals Marker exactly.
 /// </summary>
 internal const string Marker="GarsaNia.Assistant.Install.v2", Key=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarsaNiaAssistant";
[System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process,int flags,StringBuilder name,ref int size);
// Under Mono a process's image is mono itself: its program is the .exe it has mapped; WaitForExit returns at once for another's process.
internal static string Image(int pid){try{return File.ReadLines("/proc/"+pid+"/maps").Where(l=>l.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)).Select(l=>l.Substring(l.IndexOf('/'))).FirstOrDefault()??"";}catch(IOException){return "";}}
/// <summary>
/// Polls every 100 ms; with timeout 0 a still-running process returns false at once, because the
/// elapsed time 0 already meets the limit.
/// </summary>
internal static bool Exited(Process p,int timeout){for(var w=Stopwatch.StartNew();!p.HasExited;Thread.Sleep(100))if(w.ElapsedMilliseconds>=timeout)return false;return true;}
/// <summary>
/// Returns quietly if the pid no longer exists, throws if its program is not target, optionally
/// asks it to exit, then waits up to 60 s.
/// </summary>
internal static void WaitForUpdateTarget(int pid,string target,bool requestExit=false)
{Process p;try{p=Process.GetProcessById(pid);}catch(ArgumentException){return;}
using(p)
{try{if(p.HasExited)return;var b=new StringBuilder(32768);int size=b.Capacity;
// With '/' separators the path comes from Image's /proc maps; otherwise the Win32 call fills a
// buffer of 32768 characters.
if(!(Path.DirectorySeparatorChar=='/'?b.Append(Image(pid)).Length>0:QueryFullProcessImageName(p.Handle,0,b,ref size)))
{var code=Marshal.GetLastWin32Error();if(Exited(p,Path.DirectorySeparatorChar=='/'?5000:0))return;// Mono unmaps the program while it exits
throw new Win32Exception(code,"无法确认待退出同步器的位置");}
if(!Same(b.ToString(),target))throw new IOException("更新目标不匹配，已停止更新");}
catch(InvalidOperationException){if(p.HasExited)return;throw;}
if(requestExit)RequestExit();
if(!Exited(p,60000))throw new IOException("旧版同步器仍在保存任务，请稍后重试。");}}
/// <summary>
/// Sets both AppContext switches to false through reflection; if AppContext or SetSwitch isn't
/// found, nothing happens.
/// </summary>
internal static void ConfigurePaths()
{var ctx=typeof(object).Assembly.GetType("System.AppContext");var m=ctx?.GetMethod("SetSwitch",new[]{typeof(string),typeof(bool)});if(m!=null){m.Invoke(null,new object[]{"Switch.System.IO.UseLegacyPathHandling",false});m.Invoke(null,new object[]{"Switch.System.IO.BlockLongPaths",false});}}
/// <summary>
/// Zero timeout, so this never blocks; an abandoned mutex is owned by the caller after the wait, so
/// it counts as acquired.
/// </summary>
internal static bool Acquire(Mutex gate){try{return gate.WaitOne(0);}catch(AbandonedMutexException){return true;}}
// Install fully owns the running assistant: ask it, then enforce the absence of its mutex.
internal static void RequestExit(string suffix="")
{using(var gate=new Mutex(false,@"Local\GarsaNia.Assistant"+suffix)){
// A free mutex means no instance holds it; it is released at once so the caller keeps nothing.
if(Acquire(gate)){gate.ReleaseMutex();return;}
// After signalling stop, the mutex is retried 200 times at 100 ms, about 20 s, before giving up.
using(var stop=new EventWaitHandle(false,EventResetMode.AutoReset,@"Local\GarsaNia.Assistant.Stop"+suffix))stop.Set();
for(var attempt=0;attempt<200;attempt++){Thread.Sleep(100);if(Acquire(gate)){gate.ReleaseMutex();return;}}
throw new IOException("同步器未能正常退出。请打开同步器退出后点击重试；若旧版没有窗口，可在任务管理器结束 ValsaVio.exe 后重试。待上传扫描会保留。");}}
/// <summary>
/// Trimming the trailing separator makes Same treat a folder with or without its final separator as
/// one path.
/// </summary>
internal static string Full(string p)=>Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
internal static bool Same(string a,string b)=>string.Equals(Full(a),Full(b),StringComparison.OrdinalIgnoreCase);
/// <summary>
/// The result must lie strictly below root: root itself fails, and root C:\App with "..\Other\f"
/// resolves to C:\Other\f, which lacks the "C:\App\" prefix and throws.
/// </summary>
internal static string Child(string root,string relative)
{if(string.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative))throw new IOException("无效文件路径");
var p=Path.GetFullPath(Path.Combine(root,relative.Replace('\\',Path.DirectorySeparatorChar)));
var rootFull=Full(root);
if(!p.StartsWith(rootFull+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("文件超出安装目录");
NoLinks(p);
return p;
}
/// <summary>
/// Checks the path and every ancestor up to the volume root; entries that don't exist are skipped,
/// not rejected.
/// </summary>
internal static void NoLinks(string p){
for(var d=new DirectoryInfo(Path.GetFullPath(p));d!=null;d=d.Parent)
 if((File.Exists(d.FullName)||Directory.Exists(d.FullName))&&(File.GetAttributes(d.FullName)&FileAttributes.ReparsePoint)!=0)throw new IOException("请勿使用符号链接或目录联接："+d.FullName);}
/// <summary>
/// Depth first; each entry is checked for links before it is descended into or passed to file, and
/// a missing root yields nothing.
/// </summary>
internal static void Walk(string root,Action<string> file)
{Checkpoint?.Invoke();NoLinks(root);if(!Directory.Exists(root))return;
foreach(var e in Directory.GetFileSystemEntries(root)){NoLinks(e);if(Directory.Exists(e))Walk(e,file);else file(e);}}
internal static void DeleteTree(string root)
{Checkpoint?.Invoke();NoLinks(root);if(!Directory.Exists(root))return;
// A full no-op walk first validates the whole tree, so a link found deep inside aborts before
// anything is deleted.
Walk(root,p=>{});
DeleteValidated(root);}
private static void DeleteValidated(string root)
{Checkpoint?.Invoke();foreach(var e in Directory.GetFileSystemEntries(root)){if(Directory.Exists(e))DeleteValidated(e);
else{File.SetAttributes(e,FileAttributes.Normal);File.Delete(e);}}Directory.Delete(root);}
internal static void CopyTree(string from,string to)
{Walk(from,p=>{var target=Child(to,p.Substring(Full(from).Length+1));Directory.CreateDirectory(Path.GetDirectoryName(target));File.Copy(p,target,true);});}
/// <summary>
/// Lower-case hex of SHA-256, 64 characters.
/// </summary>
internal static string Digest(string p){using(var h=SHA256.Create())using(var s=File.OpenRead(p))return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
/// <summary>
/// Prefers the file under install when it exists, otherwise returns the root-level path even if
/// that is missing too.
/// </summary>
internal static string MarkerPath(string root){var nested=Path.Combine(root,"install","meltato-install.txt");return File.Exists(nested)?nested:Path.Combine(root,"meltato-install.txt");}
internal static string OwnedPath(string root){var nested=Path.Combine(root,"install","meltato-owned-files.txt");return File.Exists(nested)?nested:Path.Combine(root,"meltato-owned-files.txt");}
/// <summary>
/// C:\A\runtime\x.exe with C:\A\install\meltato-install.txt present gives C:\A; any other layout
/// gives the exe's own folder.
/// </summary>
internal static string RootForExecutable(string exe){var runtime=Path.GetDirectoryName(Path.GetFullPath(exe));var root=Path.GetDirectoryName(runtime);return string.Equals(Path.GetFileName(runtime),"runtime",StringComparison.OrdinalIgnoreCase)&&root!=null&&File.Exists(Path.Combine(root,"install","meltato-install.txt"))?root:runtime;}
internal static bool Installed(string root){var marker=MarkerPath(root);return File.Exists(marker)&&File.ReadLines(marker).FirstOrDefault()==Marker;}
internal static string LegacyRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaNia","Assistant");
internal static void Migrate(string root)=>Migrate(root,LegacyRoot);
// Copy first; a success can never delete the only surviving copy.
internal static void Migrate(string root,string legacy,bool clean=true,bool mergeSettings=true)
{
 // Nothing is done when legacy is already the target data folder or doesn't exist.
 var target=Child(root,"data");
 if(Same(legacy,target)||!Directory.Exists(legacy))return;
 var files=new List<string>();
 var settings=Child(legacy,"settings.json");
 if(mergeSettings&&File.Exists(settings))files.Add(settings);
 Walk(Child(legacy,"queue"),p=>files.Add(p));
 // Files are moved one at a time.
 foreach(var source in files)
 {
  Checkpoint?.Invoke();
  var relative=source.Substring(Full(legacy).Length+1);
  // Only settings.json and files under queue are moved.
  if(relative!="settings.json"&&!relative.StartsWith("queue"+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))continue;
  var destination=Child(target,relative);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
  // The digest is taken before copying and rechecked after, so a source that changes mid-move is
  // kept.
  var sourceDigest=Digest(source);
  // An existing queue file is not overwritten; it must already match the source digest or the move
  // throws.
  if(!File.Exists(destination))File.Copy(source,destination);
  else if(relative=="settings.json")MergeSettings(source,destination);
  if(relative!="settings.json"&&Digest(destination)!=sourceDigest)throw new IOException("旧扫描与目标文件不一致，已保留原文件");
  if(Digest(source)!=sourceDigest)throw new IOException("旧数据正在变化，原文件已保留");File.Delete(source);
 }
 // Cleanup deletes App, runtime and updates unless target lies inside one, it holds data or queue,
 // or a process runs from it.
 if(!clean)return;
 foreach(var owned in new[]{"App","runtime","updates"})
 {var p=Child(legacy,owned);
  if(!Full(target).StartsWith(Full(p)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)
   &&!Directory.Exists(Path.Combine(p,"data"))&&!Directory.Exists(Path.Combine(p,"queue"))&&!InUse(p))DeleteTree(p);}
 RemoveEmpty(legacy);
}
 internal static Dictionary<string,object> ReadSettings(string path){
  // Refusing an oversized file is a recoverable validation error, not a process-killing OOM.
  if(new FileInfo(path).Length>16L*1024*1024)throw new IOException("旧配置过大，原文件已保留");
  using var document=JsonDocument.Parse(File.ReadAllText(path));
  return (Dictionary<string,object>)JsonValue(document.RootElement);
}
/// <summary>
/// Objects become dictionaries, arrays object[], numbers double, JSON null null; a repeated key in
/// one object makes ToDictionary throw.
/// </summary>
private static object JsonValue(JsonElement e)=>e.ValueKind switch{
 JsonValueKind.Object=>e.EnumerateObject().ToDictionary(p=>p.Name,p=>JsonValue(p.Value)),
 JsonValueKind.Array=>e.EnumerateArray().Select(JsonValue).ToArray(),
 JsonValueKind.String=>e.GetString()!,
 JsonValueKind.Number=>e.GetDouble(),
 JsonValueKind.True=>true,
 JsonValueKind.False=>false,
 _=>null!};
/// <summary>
/// A missing value, a string or a non-collection yields an empty sequence.
/// </summary>
private static IEnumerable<object> Values(Dictionary<string,object> data,string name)=>!data.TryGetValue(name,out var v)||v is not IEnumerable||v is string?Enumerable.Empty<object>():((IEnumerable)v).Cast<object>();
private static string Text(Dictionary<string,object> data,string name)=>!data.TryGetValue(name,out var value)?"":Convert.ToString(value)!;
internal static void MergeSettings(string source,string target)
{
 var sourceData=ReadSettings(source);var data=ReadSettings(target);
 // Preserve every configured folder from either version rather than discarding
 // a user's subscriptions by copying a single sparse old configuration.
 data["GameFolders"]=Values(data,"GameFolders").Concat(Values(sourceData,"GameFolders")).Select(Convert.ToString).Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
 var transfers=new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);
 foreach(var item in Values(data,"Transfers").Concat(Values(sourceData,"Transfers")))
 {
  if(item is not Dictionary<string,object> transfer)throw new IOException("旧同步记录格式无效，原配置已保留");
  var id=Text(transfer,"Id");if(!Regex.IsMatch(id,"^[a-fA-F0-9]{64}$"))throw new IOException("旧扫描标识无效，原配置已保留");
  // The first record per Id, from target, is kept unless a later record has one of the three
  // listed statuses, which then replaces it.
  if(!transfers.TryGetValue(id,out _)||new[]{"上传成功","已收录","已跳过"}.Contains(Text(transfer,"Status")))transfers[id]=transfer;
 }
 data["Transfers"]=transfers.Values.ToArray();
 // New receipts must win and older completed receipt IDs must survive.
 var receipts=new Dictionary<string,object>();
 // Source is applied first, so target values win for the same receipt ID.
 foreach(var settings in new[]{sourceData,data})
  if(settings.TryGetValue("CompletedReceipts",out var completed)&&completed is Dictionary<string,object> values)foreach(var item in values)receipts[item.Key]=item.Value;
 data["CompletedReceipts"]=receipts;
 var result=JsonSerializer.Serialize(data);
 var temporary=target+".merge-"+Guid.NewGuid().ToString("N");
 // File.Replace, not File.Copy, is the irreversible commit.  Never leave the
 // failed exit path to delete the original after that point.
 try{File.WriteAllText(temporary,result,Encoding.UTF8);ReadSettings(temporary);File.Replace(temporary,target,null);}
 finally{if(File.Exists(temporary))File.Delete(temporary);}
}
/// <summary>
/// A process counts when its main module sits below folder; if the module can't be read, a name
/// starting with "MeltaTo" counts instead, and exited processes are ignored.
/// </summary>
internal static bool InUse(string folder)
{var prefix=Full(folder)+Path.DirectorySeparatorChar;
 foreach(var process in Process.GetProcesses())using(process)
  try{if(process.MainModule!.FileName.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))return true;}
  catch(Win32Exception){if(process.ProcessName.StartsWith("MeltaTo",StringComparison.OrdinalIgnoreCase))return true;}
  catch(InvalidOperationException){}
 return false;}
internal static void RemoveEmpty(string folder)
{NoLinks(folder);if(!Directory.Exists(folder))return;foreach(var child in Directory.GetDirectories(folder))RemoveEmpty(child);
if(Directory.GetFileSystemEntries(folder).Length==0)Directory.Delete(folder);}
internal static void AutoStart(string target,bool on)=>AutoStart(target,on,@"Software\Microsoft\Windows\CurrentVersion\Run");
/// <summary>
/// The Run value quotes target and adds --tray; turning off ignores a missing value.
/// </summary>
internal static void AutoStart(string target,bool on,string key){using var run=Registry.CurrentUser.CreateSubKey(key)!;if(on)run.SetValue("GarsaNiaAssistant","\""+target+"\" --tray");else run.DeleteValue("GarsaNiaAssistant",false);}
}
