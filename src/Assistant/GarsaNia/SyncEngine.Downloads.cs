using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;
namespace GarsaNia;
// The download side of SyncEngine: reference prices after confirmed uploads, history on the addon's request, addon update state.
sealed partial class SyncEngine
{
 readonly WebMarketPrices.LocalInspector inspector=new();
 readonly ConcurrentDictionary<string,(DateTime At,long Size,DeskHistory.Request? Request,string? Loaded)> bridges=new(StringComparer.OrdinalIgnoreCase);
 string historyError="",priceNote="";long historyRetryAt;int pricesUpdated;
 internal bool PluginUpdateAvailable;
 internal string HistoryStatus{get{
  var receipts=settings.GameFolders.Where(settings.HistoryReceipts.ContainsKey).Select(f=>settings.HistoryReceipts[f]).ToList();
  var summary=receipts.Count>1?$"{receipts.Count} 个目录 · {receipts.Count(r=>r.Loaded)} 已载入 · {receipts.Count(r=>!r.Loaded)} 待载入\n"+string.Join("\n",receipts.Select(r=>r.Market+" · "+r.Coverage)):
   receipts.Count==1?receipts[0].Loaded?"历史已确认载入 · "+receipts[0].Coverage:"历史已写入 · "+receipts[0].Coverage+"，等待游戏载入":"等待插件请求";
  return historyError.Length>0?historyError+"\n"+summary:summary;}}
 internal string PriceStatus{get{
  var failed=settings.ReferenceUpdates.Values.FirstOrDefault(u=>u.LastError.Length>0);
  return failed!=null?"参考价更新待重试："+failed.LastError+"，保留上次数据，自动重试":settings.ReferenceUpdates.Count>0?pricesUpdated>0?$"已更新 {pricesUpdated} 个市场参考价，其余后台准备中":"扫描已确认，等待更新该市场参考价":
   priceNote.Length>0?priceNote:settings.LastPricesAt>0?"参考价已更新":"上传确认后更新参考价";}}
 // Called at the end of every Tick.
 async Task Download(bool force)
 {
  if(force)foreach(var update in settings.ReferenceUpdates.Values)update.RetryAt=0;
  await RefreshWebPrices();
  await RefreshHistory(force);
  await PluginUpdates.Refresh();
  var available=settings.GameFolders.Any(f=>Games.ParseVersion(Games.PluginStatus(f)) is {} installed&&Games.ParseVersion(Games.LatestPluginVersion) is {} latest&&installed.CompareTo(latest)<0);
  if(available!=PluginUpdateAvailable){PluginUpdateAvailable=available;Notify();}
 }
 // Called by the upload side once a scan's upload is confirmed: its market's reference prices are due.
 void QueueReference(Transfer t)
 {
  var scan=File.Exists(t.PayloadFile)?File.ReadAllText(t.PayloadFile):"";
  var metadata=new Dictionary<string,object?>{["market"]=t.Market,["timestamp"]=t.Timestamp};
  foreach(var key in new[]{"realm","faction","region"})if(ScanReader.Field(scan,key) is {Length:>0} value)metadata[key]=value;
  var map=ScanReader.Number(scan,"auctionMapID");if(map>0)metadata["auctionMapID"]=map;
  settings.ReferenceUpdates[t.Market+"|"+map]=new ReferenceUpdate{Metadata=metadata};pricesUpdated=0;
 }
 async Task RefreshWebPrices()
 {
  foreach(var(key,update)in settings.ReferenceUpdates.ToArray())
  {
   long now=Now;if(update.RetryAt>now)continue;
   var folders=settings.GameFolders.Where(f=>File.Exists(Path.Combine(Games.AddonDirectory(f),"MELTATO","MELTATO.toc"))).ToList();
   if(folders.Count==0)continue;
   settings.ReferenceVersions.TryGetValue(key,out var known);
   var current=known!=null&&known.ETag.Length>0&&folders.All(f=>known.Files.TryGetValue(f,out var digest)&&digest==WebMarketPrices.MarketDigest(f,known.Market));
   try
   {
    var query=string.Join("&",update.Metadata.Select(p=>Uri.EscapeDataString(p.Key)+"="+Uri.EscapeDataString(p.Value?.ToString()??"")));
    using var response=await Send(()=>{var r=new HttpRequestMessage(HttpMethod.Get,"/api/addon-market-prices"+(query.Length>0?"?"+query:""));if(current)r.Headers.TryAddWithoutValidation("If-None-Match",known!.ETag);return r;});
    if(current&&response.StatusCode==HttpStatusCode.NotModified)priceNote="参考价版本未变，本地数据保留";
    else
    {
     if(!response.IsSuccessStatusCode)throw new HttpRequestException("HTTP "+(int)response.StatusCode+" "+response.ReasonPhrase);
     var json=await response.Content.ReadAsStringAsync();
     var markets=JsonNode.Parse(json)?["markets"]?.AsObject().Select(p=>p.Key).ToArray();
     if(markets?.Length!=1){update.RetryAt=now+300;update.LastError="";LocalStore.Save(settings);continue;}
     foreach(var folder in folders)WebMarketPrices.MergeWrite(folder,json);
     settings.ReferenceVersions[key]=new ReferenceVersion{Market=markets[0],ETag=response.Headers.ETag?.Tag??"",Files=folders.ToDictionary(f=>f,f=>WebMarketPrices.MarketDigest(f,markets[0])??"")};
     settings.LastPricesAt=now;pricesUpdated++;priceNote="参考价已更新："+markets[0];
    }
    settings.ReferenceUpdates.Remove(key);
   }
   catch(Exception e){update.RetryAt=now+300;update.LastError=ReferenceFailure(e);}
   if(settings.ReferenceUpdates.Count==0)pricesUpdated=0;
   LocalStore.Save(settings);Notify();
  }
 }
 // The newest history request and load acknowledgement the addon saved in one account file.
 (DeskHistory.Request? Request,string? Loaded) Bridge(string file)
 {
  var info=new FileInfo(file);
  if(bridges.TryGetValue(file,out var b)&&b.At==info.LastWriteTimeUtc&&b.Size==info.Length)return(b.Request,b.Loaded);
  var text=File.ReadAllText(file);
  b=(info.LastWriteTimeUtc,info.Length,DeskHistory.Parse(text),DeskHistory.LoadedId(text));
  bridges[file]=b;return(b.Request,b.Loaded);
 }
 static DeskHistory.Request? Newest(IEnumerable<(DeskHistory.Request? Request,string? Loaded)> saved)=>saved.Select(s=>s.Request).Where(r=>r!=null).OrderByDescending(r=>r!.At).FirstOrDefault();
 async Task RefreshHistory(bool force)
 {
  foreach(var folder in settings.GameFolders.ToArray())
  {
   try
   {
    var saved=Games.Files(folder).Select(Bridge).ToList();
    settings.HistoryReceipts.TryGetValue(folder,out var receipt);
    if(receipt!=null&&!receipt.Loaded&&saved.Any(s=>s.Loaded==receipt.Id)){receipt.Loaded=true;LocalStore.Save(settings);Notify();}
    var request=Newest(saved);
    if(request==null||receipt!=null&&receipt.At>=request.At||!force&&historyRetryAt>Now)continue;
    using var response=await Send(()=>new HttpRequestMessage(HttpMethod.Get,"/api/addon-market-history?market="+Uri.EscapeDataString(request.Market)+"&items="+Uri.EscapeDataString(request.Items)));
    if(!response.IsSuccessStatusCode)throw new HttpRequestException("HTTP "+(int)response.StatusCode+" "+response.ReasonPhrase);
    var json=await response.Content.ReadAsStringAsync();
    var lua=DeskHistory.ToLua(json,request);var file=DeskHistory.Target(folder);var old=File.Exists(file)?File.ReadAllText(file):"";
    DeskHistory.Write(folder,lua.Contains("version=1,")?HistoryRetention.Merge(old,DeskHistory.MergeMissing(old,lua)):TieredDeskHistory.Retain(old,lua));
    var coverage=DeskHistory.Coverage(json,request);
    settings.HistoryReceipts[folder]=new HistoryReceipt{Id=DeskHistory.SyncId(json,request),Coverage=coverage,Market=request.Market,At=request.At};
    settings.LastHistoryAt=Now;settings.LastHistoryScope=request.Market+" · "+coverage;historyError="";
   }
   catch(Exception e){historyError="历史暂未更新："+ReferenceFailure(e)+"，保留上次数据，稍后自动重试";historyRetryAt=Now+60;}
   LocalStore.Save(settings);Notify();
  }
 }
 internal WebMarketPrices.LocalData PriceData(string? folder)=>folder==null?new(new()):inspector.Read(folder);
 // The market the addon last asked about in this game folder.
 internal string? PriceMarket(string? folder)
 {
  if(folder==null)return null;
  try{return Newest(Games.Files(folder).Select(Bridge))?.Market;}
  catch(Exception e) when(e is IOException or UnauthorizedAccessException){return null;}
 }
 internal (string Text,bool Warning,bool Stale) ReferenceDisplay(string? folder)
 {
  var data=PriceData(folder);var market=PriceMarket(folder);
  if(data.Error.Length>0)return("无法确认本地参考价",true,false);
  if(settings.ReferenceUpdates.Values.Any(u=>u.LastError.Length>0))return("待重试 · 保留上次数据",true,true);
  if(settings.ReferenceUpdates.Count>0)return("扫描已确认 · 等待参考价",false,false);
  if(market!=null)return(data.HasData(market)?"本市场参考价 · "+DateTimeOffset.FromUnixTimeSeconds(data.Markets[market].AsOf).LocalDateTime.ToString("MM/dd HH:mm"):"本市场暂无参考价",false,false);
  return(data.HasData()?$"已有 {data.Markets.Count(m=>m.Value.Items>0)} 个市场参考价":"等待更新",false,false);
 }
 internal static string ReferenceFailure(Exception e)=>e switch
 {
  UnauthorizedAccessException=>"没有写入插件目录的权限",
  IOException=>"本地文件读写失败："+e.Message,
  OperationCanceledException=>"连接超时",
  InvalidDataException or System.Text.Json.JsonException or FormatException=>"格式校验失败："+e.Message,
  _=>"下载失败："+e.Message
 };
}
