using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
namespace GarsaNia;
// The upload side: scans from the game's SavedVariables into data/queue, then to the website. The download side is SyncEngine.Downloads.cs.
sealed partial class SyncEngine:IDisposable
{
 // ---- shared by the upload and download sides ----
 internal const string Origin="https://www.auction-assistant.example";
 readonly Preferences settings;readonly HttpClient http;
 internal SyncEngine(Preferences settings,HttpMessageHandler? handler=null,TimeSpan? uploadTimeout=null,string? summaryMode=null,bool shadow=false){this.settings=settings;http=new(handler??new HttpClientHandler()){BaseAddress=new(Origin)};network=handler==null;UploadTimeout=uploadTimeout??TimeSpan.FromSeconds(90);this.summaryMode=summaryMode??"auto";this.shadow=shadow;}
 internal Preferences Settings=>settings;
 internal event Action? Changed;
 void Notify()=>Changed?.Invoke();
 // Sends a request to the sync API with the device credential (enrolling first when there is none); answers 426 by raising UpdateRequired.
 async Task<HttpResponseMessage> Send(Func<HttpRequestMessage> request,CancellationToken token=default)
 {
  for(var attempt=0;;attempt++)
  {
   if(settings.Credential.Length==0)await Enroll(token);
   var message=request();message.Headers.Authorization=new("Bearer",LocalStore.Unprotect(settings.Credential));
   var response=await http.SendAsync(message,HttpCompletionOption.ResponseHeadersRead,token);
   if(response.StatusCode==HttpStatusCode.Unauthorized&&attempt==0){response.Dispose();settings.Credential="";continue;}
   if((int)response.StatusCode==426&&ClientUpdateRequirement.Parse(await response.Content.ReadAsStringAsync())is{}required){RequiredClientUpdate=required;UpdateRequired?.Invoke(required);}
   return response;
  }
 }
 // ---- upload side ----
 readonly bool network,shadow;readonly string summaryMode;
 readonly Dictionary<string,(long,DateTime)> readStamps=new();
 readonly CancellationTokenSource stop=new();
 Task running=Task.CompletedTask;bool stopped;long busyUntil;
 internal string State="";internal string UploadState=>State;
 internal TimeSpan UploadTimeout;internal ClientUpdateRequirement? RequiredClientUpdate;
 internal event Action<ClientUpdateRequirement>? UpdateRequired;
 static long Now=>DateTimeOffset.UtcNow.ToUnixTimeSeconds();
 internal Task Tick(bool force=false)=>stopped||!running.IsCompleted?running:running=Run(force);
 async Task Run(bool force)
 {
  string state;
  try{state=await Upload();}
  catch(Exception e) when(e is IOException or UnauthorizedAccessException or InvalidDataException or HttpRequestException or JsonException or OperationCanceledException or System.Security.Cryptography.CryptographicException){state="上传暂未完成："+e.Message+" 已保存的扫描仍保留。";}
  await Download(force);
  var folders=settings.GameFolders.ToArray();
  var install=settings.AutoUpdate||force;
  Publish(await Task.Run(()=>install?Repair(folders):null)??state);
  if(network)OperationsTelemetry.Schedule(settings);
 }
 async Task<string> Upload()
 {
  Games.ClearReloadAfterExit();
  MaintainTransfers();
  if(!settings.Consent)return "尚未开启同步";
  var full=RequiredClientUpdate==null&&await Discover();
  var pending=settings.Transfers.Where(t=>t.Pending).ToList();
  if(RequiredClientUpdate==null&&pending.Count>0&&Now>=busyUntil)
  {
   await Receipts(pending);
   foreach(var t in pending.Where(t=>t.Pending&&t.Status=="等待入库"&&t.RetryAt<=Now).ToList())if(RequiredClientUpdate==null)await Attempt(t,Poll);
   var next=pending.Where(t=>t.Pending&&t.Status is not("需要处理" or "等待入库")&&t.RetryAt<=Now).OrderByDescending(t=>t.Timestamp).FirstOrDefault();
   if(next!=null&&RequiredClientUpdate==null)await Attempt(next,Transmit);
  }
  var waiting=settings.Transfers.Count(t=>t.Pending);
  return RequiredClientUpdate is{}required?"需要更新后继续上传："+required.Message+" 已保存的扫描仍保留。"
   :Now<busyUntil?"服务器暂忙，"+DateTimeOffset.FromUnixTimeSeconds(busyUntil).LocalDateTime.ToString("HH:mm:ss")+" 后自动重试；已保存的扫描仍保留。"
   :full?"本地待上传空间已满，新扫描暂留在游戏存档中。"
   :waiting>0?waiting+" 个扫描待上传":settings.GameFolders.Count==0?"尚未找到游戏目录":"已连接 · 等待新的扫描";
 }
 // Queues scans found in the game's SavedVariables; a scan the queue cannot admit stays in the game file for a later tick.
 async Task<bool> Discover()
 {
  bool full=false,added=false;
  foreach(var file in settings.GameFolders.ToArray().SelectMany(Games.Files).ToArray())
  {
   var info=new FileInfo(file);var stamp=(info.Length,info.LastWriteTimeUtc);
   if(readStamps.TryGetValue(file,out var seen)&&seen==stamp)continue;
   var scans=await Task.Run(()=>ScanReader.Parse(File.ReadAllText(file)).ToList());
   var kept=true;
   foreach(var(transfer,scan)in scans)
   {
    if(settings.Transfers.Any(t=>t.Id==transfer.Id)||settings.CompletedReceipts.ContainsKey(transfer.Id))continue;
    var bytes=Encoding.UTF8.GetBytes(scan);
    if(!StorageBudget.CanAccept(settings,bytes.Length)){full=true;kept=false;continue;}
    LocalStore.Save(Path.Combine("queue",transfer.Id+".lua"),bytes);
    transfer.DiscoveredAt=Now;settings.Transfers.Add(transfer);added=true;
   }
   if(kept)readStamps[file]=stamp;
  }
  if(added){await LocalStore.SaveAsync(settings);Notify();}
  return full;
 }
 async Task Receipts(List<Transfer> pending)
 {
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);deadline.CancelAfter(UploadTimeout);
  try
  {
   using var response=await Send(()=>new(HttpMethod.Get,"/api/contributions/receipts?ids="+string.Join(",",pending.Select(t=>t.Id))),deadline.Token);
   if(!response.IsSuccessStatusCode)return;
   var body=await Json(response,deadline.Token);
   if(body.ValueKind!=JsonValueKind.Object||!body.TryGetProperty("receipts",out var receipts)||receipts.ValueKind!=JsonValueKind.Array)return;
   foreach(var receipt in receipts.EnumerateArray())
    if(pending.FirstOrDefault(t=>t.Pending&&t.Id==Text(receipt,"transfer_id")&&t.Market==Text(receipt,"market"))is{}t)
    {t.Status="已收录";t.Detail="网站已有这次扫描，无需重复上传";await Confirmed(t,deadline.Token);Notify();}
  }
  catch(Exception e) when(e is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException){}
 }
 // One step for one scan within UploadTimeout; an unfinished step keeps the scan and schedules a retry.
 async Task Attempt(Transfer t,Func<Transfer,CancellationToken,Task> step)
 {
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);deadline.CancelAfter(UploadTimeout);
  try{await step(t,deadline.Token);}
  catch(Exception e) when(e is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException or IOException)
  {
   var why=e is OperationCanceledException?"连接超时":e is HttpRequestException?"网络连接失败":e is IOException?e.Message:"网站回复无效";
   if(t.Status=="等待入库")t.RetryAt=Now+30;else Later(t,"上传未完成（"+why+"），稍后自动重试");
  }
  await LocalStore.SaveAsync(settings);Notify();
 }
 async Task Transmit(Transfer t,CancellationToken token)
 {
  t.Status="上传中";t.Detail="";t.UploadStartedAt=Now;Notify();
  var content=await Task.Run(()=>File.ReadAllText(t.PayloadFile),token);
  if(summaryMode=="auto"&&!t.SummaryFallback&&await Task.Run(()=>{try{return ScanSummaryV2.Build(content);}catch(InvalidDataException){return null;}},token)is{}summary&&await SummaryOnlySupported(token))
  {
   var packed=await Task.Run(()=>Gzip("{\"transfer_id\":\""+t.Id+"\",\"summary\":"+summary+"}"),token);
   using var response=await Send(()=>new(HttpMethod.Post,"/api/contributions/scan-summary"){Content=GzipContent(packed,"application/json")},token);
   if(RequiredClientUpdate!=null){Hold(t);return;}
   if((int)response.StatusCode==429){Busy(t,response);return;}
   if(response.IsSuccessStatusCode){await Accept(t,response,token);t.ScanSummaryStatus="已接收";t.ScanSummaryAt=Now;return;}
   t.ScanSummaryDetail=await Reason(response,token);t.ScanSummaryAt=Now;t.ScanSummaryStatus=(int)response.StatusCode==422?"验证未通过":"暂未接收";
   if((int)response.StatusCode!=422&&++t.SummaryAttempts<2){t.Status="等待摘要入库";t.Detail="摘要暂未入库，稍后重试";t.RetryAt=Now+30;return;}
   t.SummaryFallback=true;
  }
  if(RequiredClientUpdate!=null){Hold(t);return;}
  string? reservation=null;
  if(UploadPreflight.Metadata(content,t)is{}metadata)
  {
   try
   {
    using var response=await Send(()=>new(HttpMethod.Post,"/api/contributions/preflight"){Content=JsonContent.Create(metadata)},token);
    if(RequiredClientUpdate!=null){Hold(t);return;}
    if((int)response.StatusCode==429){Busy(t,response);return;}
    if((int)response.StatusCode>=500){Later(t,"网站暂时无法确认（HTTP "+(int)response.StatusCode+"），稍后自动重试");return;}
    if(response.IsSuccessStatusCode)
    {
     var body=await Json(response,token);
     if(UploadPreflight.ApplySkip(body,t)){await Confirmed(t,token);return;}
     if(Text(body,"action")=="wait"){Later(t,"网站正在接收同一市场的扫描，稍后上传",body.TryGetProperty("retry_after",out var after)&&after.ValueKind==JsonValueKind.Number&&after.TryGetInt64(out var seconds)?Math.Max(1,seconds):30);return;}
     reservation=Text(body,"reservation");
    }
   }
   catch(Exception e) when(e is HttpRequestException or JsonException or InvalidDataException){}
  }
  var scan=await Task.Run(()=>Gzip(content),token);
  using var upload=await Send(()=>
  {
   var message=new HttpRequestMessage(HttpMethod.Post,"/api/contributions/scans"){Content=GzipContent(scan,"text/plain")};
   message.Headers.TryAddWithoutValidation("X-MeltaTo-Upload-Protocol","fresh-v2");
   if(reservation!=null)message.Headers.TryAddWithoutValidation("X-MeltaTo-Upload-Reservation",reservation);
   return message;
  },token);
  if(RequiredClientUpdate!=null){Hold(t);return;}
  if((int)upload.StatusCode==429){Busy(t,upload);return;}
  if(upload.IsSuccessStatusCode){await Accept(t,upload,token);return;}
  var reason=await Reason(upload,token);
  if((int)upload.StatusCode is>=400 and<500){t.Status="需要处理";t.Detail=reason;t.ProcessedAt=Now;t.RetryAt=0;}
  else Later(t,"服务器暂时不可用（"+reason+"），稍后自动重试");
 }
 async Task Poll(Transfer t,CancellationToken token)
 {
  using var response=await Send(()=>new(HttpMethod.Get,"/api/contributions/queue/"+t.QueueId),token);
  if(response.StatusCode==HttpStatusCode.NotFound){t.Status="等待上传";t.QueueId="";return;}
  if(response.StatusCode!=HttpStatusCode.OK){t.RetryAt=Now+10;return;}
  await Accept(t,response,token);
 }
 // 202 is a queue acknowledgement; only a committed answer (inserted or a validated skip) completes a scan.
 async Task Accept(Transfer t,HttpResponseMessage response,CancellationToken token)
 {
  var body=await Json(response,token);
  if(!UploadPreflight.ApplySkip(body,t))
  {
   if(response.StatusCode==HttpStatusCode.Accepted)
   {
    if(Text(body,"queue_id")is not{}id||!System.Text.RegularExpressions.Regex.IsMatch(id,"\\A[a-f0-9]{64}\\z"))throw new InvalidDataException("网站排队回执无效");
    t.QueueId=id;t.Status="等待入库";t.Detail="服务器已接收，正在入库";t.ServerReceivedAt=Now;t.RetryAt=Now+5;return;
   }
   if(!body.TryGetProperty("inserted",out var inserted)||inserted.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw new InvalidDataException("网站确认格式无效");
   t.Status=inserted.GetBoolean()?"上传成功":"已收录";t.Detail=inserted.GetBoolean()?"公共行情已接收":"网站已有这次扫描，无需重复上传";
  }
  await Confirmed(t,token);
 }
 // The receipt is saved before the payload is removed; a receipt-only match keeps the payload until MaintainTransfers.
 async Task Confirmed(Transfer t,CancellationToken token)
 {
  t.CompletedAt=t.ProcessedAt=Now;t.RetryAt=0;if(t.ServerReceivedAt==0)t.ServerReceivedAt=t.CompletedAt;
  if(shadow&&t.QueueId.Length>0&&File.Exists(t.PayloadFile))await Shadow(t,File.ReadAllText(t.PayloadFile),token);
  QueueReference(t);
  await LocalStore.SaveAsync(settings);
  if(t.Status!="已收录")StorageBudget.TryDeletePayload(t);
 }
 // ss1 summary sent beside a confirmed raw upload; its outcome never changes the upload's status.
 async Task Shadow(Transfer t,string content,CancellationToken token)
 {
  try
  {
   var summary=await Task.Run(()=>ScanSummary.SerializeCompact(ScanSummary.Build(content)),token);
   using var response=await Send(()=>new(HttpMethod.Post,"/api/contributions/scan-summaries"){Content=new StringContent("{\"queue_id\":\""+t.QueueId+"\",\"transfer_id\":\""+t.Id+"\",\"summary\":"+summary+"}",Encoding.UTF8,"application/json")},token);
   t.ScanSummaryStatus=response.IsSuccessStatusCode?"已接收":(int)response.StatusCode==422?"验证未通过":"暂未接收";
   t.ScanSummaryDetail=response.IsSuccessStatusCode?"":"HTTP "+(int)response.StatusCode+" · "+await Reason(response,token);
  }
  catch(Exception e){t.ScanSummaryStatus="暂未接收";t.ScanSummaryDetail=e.Message;}
  t.ScanSummaryAt=Now;
 }
 async Task<bool> SummaryOnlySupported(CancellationToken token)
 {
  try
  {
   using var response=await Send(()=>new(HttpMethod.Get,"/api/contributions/scan-summary-capabilities"),token);
   if(!response.IsSuccessStatusCode)return false;
   var body=await Json(response,token);
   return body.TryGetProperty("summary_only",out var only)&&only.ValueKind==JsonValueKind.True&&body.TryGetProperty("formats",out var formats)&&formats.ValueKind==JsonValueKind.Array&&formats.EnumerateArray().Any(f=>f.ValueKind==JsonValueKind.String&&f.GetString()==ScanSummaryV2.Format);
  }
  catch(Exception e) when(e is not OperationCanceledException){return false;}
 }
 async Task Enroll(CancellationToken token)
 {
  using var response=await http.PostAsync("/api/contributors/enroll",JsonContent.Create(new{device_id=settings.DeviceId,version=SoftwareUpdate.VersionNumber}),token);
  if(!response.IsSuccessStatusCode)throw new HttpRequestException("设备登记失败（HTTP "+(int)response.StatusCode+"）");
  var body=await Json(response,token);
  if(Text(body,"token")is not{Length:>0}credential)throw new InvalidDataException("设备登记回复无效");
  settings.Credential=LocalStore.Protect(credential);settings.DeviceId=Text(body,"device_id")??settings.DeviceId;
  settings.ExpiresAt=body.TryGetProperty("expires_at",out var expires)&&expires.ValueKind==JsonValueKind.Number&&expires.TryGetInt64(out var at)?at:0;
  await LocalStore.SaveAsync(settings);
 }
 // Reads a small JSON answer; a stalled body ends with the token and an oversized one is refused.
 static async Task<JsonElement> Json(HttpResponseMessage response,CancellationToken token)
 {
  using var stream=await response.Content.ReadAsStreamAsync();
  var buffer=new byte[65536];int length=0,count;
  while((count=await stream.ReadAsync(buffer,length,buffer.Length-length,token))>0)if((length+=count)==buffer.Length)throw new InvalidDataException("网站回复过大");
  using var document=JsonDocument.Parse(buffer.AsMemory(0,length));
  return document.RootElement.Clone();
 }
 static async Task<string> Reason(HttpResponseMessage response,CancellationToken token)
 {
  try{if(Text(await Json(response,token),"detail")is{Length:>0}detail)return detail;}
  catch(Exception e) when(e is JsonException or InvalidDataException or IOException or HttpRequestException){}
  return "HTTP "+(int)response.StatusCode;
 }
 static string? Text(JsonElement body,string name)=>body.ValueKind==JsonValueKind.Object&&body.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.String?value.GetString():null;
 static byte[] Gzip(string text)
 {
  using var buffer=new MemoryStream();
  using(var zip=new GZipStream(buffer,CompressionLevel.Optimal)){var bytes=Encoding.UTF8.GetBytes(text);zip.Write(bytes,0,bytes.Length);}
  return buffer.ToArray();
 }
 static HttpContent GzipContent(byte[] bytes,string type){var content=new ByteArrayContent(bytes);content.Headers.ContentType=new(type){CharSet="utf-8"};content.Headers.ContentEncoding.Add("gzip");return content;}
 static void Later(Transfer t,string detail,long? seconds=null){t.Status="等待重试";t.Detail=detail;t.RetryAt=Now+(seconds??Math.Min(3600,30L<<Math.Min(t.Failures++,7)));}
 void Busy(Transfer t,HttpResponseMessage response){busyUntil=Now+Math.Max(1,(long)(response.Headers.RetryAfter?.Delta?.TotalSeconds??60));Later(t,"上传服务繁忙，稍后自动重试",busyUntil-Now);}
 static void Hold(Transfer t){t.Status="需要更新";t.Detail="服务器要求更新后继续上传，本地扫描已保留";t.RetryAt=0;}
 // Installs the bundled addon again where an installed one no longer matches (automatic updates on, or forced).
 static string? Repair(string[] folders)
 {
  foreach(var folder in folders)
  {
   try{if(Games.PluginStatus(folder)!="未安装"&&!Games.WasPluginVerified(folder)&&!Games.PluginMatches(folder))Games.Install(folder);}
   catch(Exception e) when(e is InvalidDataException or IOException or UnauthorizedAccessException){return "插件未能自动修复："+e.Message+" 已保存的扫描仍保留。";}
  }
  return null;
 }
 internal void Publish(string s){if(s==State)return;State=s;Notify();}
 internal void Retry()
 {
  foreach(var t in settings.Transfers.Where(t=>t.Pending&&t.Status is not("等待入库" or "需要更新"))){t.Status="等待上传";t.RetryAt=0;}
  LocalStore.Save(settings);Notify();
 }
 internal void MaintainTransfers()
 {
  var changed=false;
  foreach(var t in settings.Transfers)
  {
   if(t.Status=="需要处理"&&t.Detail.Contains("扫描不完整")){t.Status="已跳过";t.CompletedAt=t.ProcessedAt=Now;t.RetryAt=0;changed=true;}
   changed|=RecoverFixedUpload(t);
  }
  if(StorageBudget.Maintain(settings,Now,false)|changed){LocalStore.Save(settings);Notify();}
 }
 internal void CompleteRequiredUpdate()
 {
  RequiredClientUpdate=null;
  foreach(var t in settings.Transfers.Where(t=>t.Status=="需要更新")){t.Status="等待上传";t.Detail="";t.RetryAt=0;}
  LocalStore.Save(settings);Notify();
 }
 internal async Task StopAsync(){stopped=true;stop.Cancel();await running;}
 internal void AutoStart(bool on){InstallFiles.AutoStart(LocalStore.StartupExecutable,on);settings.AutoStart=on;LocalStore.Save(settings);}
 // Rejections the server gave for faults since fixed in the client are retried once.
 internal static bool RecoverFixedUpload(Transfer t)
 {
  if(t.Status!="需要处理"||t.UploadRecoveryVersion>=1||!new[]{"物品资料数值无效","扫描条数或挂单数值超出允许范围"}.Any(t.Detail.Contains))return false;
  t.UploadRecoveryVersion=1;t.Status="等待上传";t.RetryAt=0;return true;
 }
 public void Dispose(){http.Dispose();}
}
