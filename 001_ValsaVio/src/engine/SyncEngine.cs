namespace GarsaNia;
// SKELETON (to be written)
sealed class SyncEngine:IDisposable
{
 internal SyncEngine(Preferences settings,HttpMessageHandler? handler=null,object? unknown=null,string? summaryMode=null,bool shadow=false){Settings=settings;}
 internal Preferences Settings{get;}
 internal string State="",UploadState="",HistoryStatus="",PriceStatus="";
 internal bool PluginUpdateAvailable;internal TimeSpan UploadTimeout;internal ClientUpdateRequirement? RequiredClientUpdate;
 internal event Action? Changed;internal event Action<ClientUpdateRequirement>? UpdateRequired;
 internal Task Tick(bool force=false)=>throw new NotImplementedException();
 internal void Publish(string s)=>throw new NotImplementedException();
 internal void Retry()=>throw new NotImplementedException();
 internal void MaintainTransfers()=>throw new NotImplementedException();
 internal void CompleteRequiredUpdate()=>throw new NotImplementedException();
 internal Task StopAsync()=>throw new NotImplementedException();
 internal void AutoStart(bool on)=>throw new NotImplementedException();
 internal WebMarketPrices.LocalData PriceData(string? folder)=>throw new NotImplementedException();
 internal string? PriceMarket(string? folder)=>throw new NotImplementedException();
 internal (string Text,bool Warning,bool Stale) ReferenceDisplay(string? folder)=>throw new NotImplementedException();
 internal static bool RecoverFixedUpload(Transfer t)=>throw new NotImplementedException();
 internal static string ReferenceFailure(Exception e)=>throw new NotImplementedException();
 void QueueReference(Transfer t)=>throw new NotImplementedException();
 Task RefreshWebPrices()=>throw new NotImplementedException();
 public void Dispose(){}
}
