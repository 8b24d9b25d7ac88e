namespace GarsaNia;
// SKELETON (to be written)
static class DeskHistory
{
 internal sealed record Request(long At,string Market,string Items);
 internal static Request? Parse(string text,bool legacy=false)=>throw new NotImplementedException();
 internal static string ToLua(string json,Request request)=>throw new NotImplementedException();
 internal static string MergeMissing(string existing,string incoming)=>throw new NotImplementedException();
 internal static string SyncId(string json,Request request)=>throw new NotImplementedException();
 internal static string? LoadedId(string text)=>throw new NotImplementedException();
 internal static string Coverage(string json,Request request)=>throw new NotImplementedException();
 internal static void Prune(string folder)=>throw new NotImplementedException();
 internal static void Write(string folder,string lua)=>throw new NotImplementedException();
}
