namespace GarsaNia;
// SKELETON: the upload side (this file) and the download side (SyncEngine.Downloads.cs) are written separately.
sealed partial class SyncEngine:IDisposable
{
 // ---- shared contract (owned by this file; the download side uses it as declared) ----
 internal const string Origin="https://www.auction-assistant.example";
 readonly Preferences settings;readonly HttpClient http;
 internal SyncEngine(Preferences settings,HttpMessageHandler? handler=null,object? unknown=null,string? summaryMode=null,bool shadow=false){this.settings=settings;http=new(handler??new HttpClientHandler()){BaseAddress=new(Origin)};}
 internal Preferences Settings=>settings;
 internal event Action? Changed;
 void Notify()=>Changed?.Invoke();
 // Sends a request to the sync API with the device credential (enrolling first when there is none); answers 426 by raising UpdateRequired.
 Task<HttpResponseMessage> Send(Func<HttpRequestMessage> request,CancellationToken token=default)=>throw new NotImplementedException();
 // ---- upload side ----
 internal string State="",UploadState="";
 internal TimeSpan UploadTimeout;internal ClientUpdateRequirement? RequiredClientUpdate;
 internal event Action<ClientUpdateRequirement>? UpdateRequired;
 internal async Task Tick(bool force=false){await Download(force);}
 internal void Publish(string s)=>throw new NotImplementedException();
 internal void Retry()=>throw new NotImplementedException();
 internal void MaintainTransfers()=>throw new NotImplementedException();
 internal void CompleteRequiredUpdate()=>throw new NotImplementedException();
 internal Task StopAsync()=>throw new NotImplementedException();
 internal void AutoStart(bool on)=>throw new NotImplementedException();
 internal static bool RecoverFixedUpload(Transfer t)=>throw new NotImplementedException();
 public void Dispose(){http.Dispose();}
}
