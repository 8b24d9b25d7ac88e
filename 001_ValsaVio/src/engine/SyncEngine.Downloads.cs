namespace GarsaNia;
// SKELETON: the download side of SyncEngine: reference prices, history, addon update state.
sealed partial class SyncEngine
{
 internal string HistoryStatus="",PriceStatus="";
 internal bool PluginUpdateAvailable;
 // Called at the end of every Tick.
 Task Download(bool force)=>Task.CompletedTask;
 // Called by the upload side once a scan's upload is confirmed: its market's reference prices are due.
 void QueueReference(Transfer t)=>throw new NotImplementedException();
 Task RefreshWebPrices()=>throw new NotImplementedException();
 internal WebMarketPrices.LocalData PriceData(string? folder)=>throw new NotImplementedException();
 internal string? PriceMarket(string? folder)=>throw new NotImplementedException();
 internal (string Text,bool Warning,bool Stale) ReferenceDisplay(string? folder)=>throw new NotImplementedException();
 internal static string ReferenceFailure(Exception e)=>throw new NotImplementedException();
}
