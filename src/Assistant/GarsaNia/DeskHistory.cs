using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace GarsaNia;
// The addon's history bridge: the game asks with MeltaToDeskRequest = "TIME|MARKET|IDS" in its saved variables, the
// website's answer becomes MELTATO/MeltaToDeskHistory.lua, the game confirms with MeltaToDeskSyncAck = "SYNC_ID".
static class DeskHistory
{
 internal sealed record Request(long At,string Market,string Items);
 // Tiered history subscribes at most 210 items, daily history 200: the sizes its storage budget was measured for.
 internal static Request? Parse(string text,bool tiered=true){
  var m=Regex.Match(text,@"MeltaToDeskRequest\s*=\s*""([0-9]{1,12})\|(forever\.(?:normal|pvp|rp|rppvp)\.(?:horde|alliance|neutral)\.(?:cn|us|eu|kr|tw))\|([1-9][0-9]{0,9}(?:,[1-9][0-9]{0,9})*)""");
  if(!m.Success)return null;
  var ids=m.Groups[3].Value.Split(',').Select(long.Parse).Distinct().OrderBy(i=>i).ToArray();
  return ids.Length>(tiered?210:200)?null:new(long.Parse(m.Groups[1].Value),m.Groups[2].Value,string.Join(",",ids));
 }
 internal static string ToLua(string json,Request request){
  using var document=JsonDocument.Parse(json);var root=document.RootElement;
  var version=root.GetProperty("version").GetInt32();
  if(version is 2 or 3&&root.TryGetProperty("series",out _))return TieredDeskHistory.ToLua(root,request,json);
  if(version!=1)throw new InvalidDataException("未知历史格式");
  var now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();var generated=root.GetProperty("generated_at").GetInt64();
  if(root.GetProperty("market").GetString()!=request.Market||generated>now+300||generated<now-86400)throw new InvalidDataException("历史市场或时间无效");
  var period=root.TryGetProperty("period",out var p)?p.GetInt32():86400;
  if(period is not 3600 and not 86400)throw new InvalidDataException("历史精度无效");
  var ids=request.Items.Split(',').ToHashSet();
  var sb=new StringBuilder("-- Public daily quotes. No private inventory.\nMeltaToDeskHistory={version=1,generated_at=").Append(generated)
   .Append(",intraday_period=3600,sync_id=\"").Append(SyncId(json,request)).Append("\",markets={}");
  void Open(string section)=>sb.Append(',').Append(section).Append("={[\"").Append(request.Market).Append("\"]={");
  void Item(string id){if(!ids.Contains(id))throw new InvalidDataException("历史物品范围无效");sb.Append('[').Append(id).Append("]={");}
  string Row(IEnumerable<string> values)=>"{"+string.Join(",",values)+"},";
  // Candles: start, first and last observation, open, high, low, close, P25, median, listings [, P25 open, high, low, first and last P25 sample, samples]
  foreach(var (section,name,resolution) in new[]{("intraday",period==3600?"items":"",3600),("daily",period==3600?"daily_items":"items",86400)}){
   Open(section);
   if(root.TryGetProperty(name,out var items))foreach(var item in items.EnumerateObject()){
    Item(item.Name);long last=0;
    foreach(var row in item.Value.EnumerateArray()){
     if(row.GetArrayLength() is not 10 and not 16)throw new InvalidDataException("历史格式无效");
     var start=Whole(row[0]);
     if(start%resolution!=0||start<=last||start>generated)throw new InvalidDataException("历史时间顺序无效");
     last=start;sb.Append(Row(row.EnumerateArray().Select((v,i)=>Number(v,i is <=2 or 9 or >=13,i is 7 or 8 or (>=10 and <=14)))));
    }
    sb.Append("},");
   }
   sb.Append("}}");
  }
  // Trend: per day minimum, P25, median, samples, first and last sample; each five-minute sample keeps minimum, P25, median.
  var samples=new StringBuilder();var days=new StringBuilder();
  if(root.TryGetProperty("trend_daily_items",out var trend))foreach(var item in trend.EnumerateObject()){
   if(!ids.Contains(item.Name))throw new InvalidDataException("历史物品范围无效");
   var sampled=new SortedDictionary<long,string>();var daily=new SortedDictionary<long,string>();
   foreach(var day in item.Value.EnumerateObject()){
    if(!long.TryParse(day.Name,out var start)||start<=0||start%86400!=0||start>generated)throw new InvalidDataException("历史时间顺序无效");
    var v=day.Value;
    daily[start]=Row(new[]{start.ToString(),Number(v.GetProperty("minimum"),false,true),Number(v.GetProperty("p25"),false,true),Number(v.GetProperty("median"),false,true),
     Number(v.GetProperty("sample_count"),true,false),Number(v.GetProperty("first_at"),true,false),Number(v.GetProperty("last_at"),true,false)});
    foreach(var sample in v.GetProperty("samples").EnumerateArray()){
     if(sample.GetArrayLength()!=4)throw new InvalidDataException("历史格式无效");
     var at=Whole(sample[0]);if(at<start||at>generated)throw new InvalidDataException("历史时间顺序无效");
     sampled[at]=Row(sample.EnumerateArray().Select((x,i)=>Number(x,i==0,i>0)));
    }
   }
   samples.Append('[').Append(item.Name).Append("]={").Append(string.Concat(sampled.Values)).Append("},");
   days.Append('[').Append(item.Name).Append("]={").Append(string.Concat(daily.Values)).Append("},");
  }
  Open("trend_samples");sb.Append(samples).Append("}}");Open("trend_daily");sb.Append(days).Append("}}");
  sb.Append("}\n");
  var missing=Missing(root,request.Items.Split(',')).ToArray();
  if(missing.Length>0)sb.Append("-- Pending history: ").Append(request.Market).Append('|').Append(string.Join(",",missing)).Append('\n');
  return sb.ToString();
 }
 static long Whole(JsonElement v)=>long.Parse(Number(v,true,false),CultureInfo.InvariantCulture);
 static string Number(JsonElement v,bool whole,bool nullable){
  if(nullable&&v.ValueKind==JsonValueKind.Null)return "false";
  if(v.ValueKind!=JsonValueKind.Number||!v.TryGetDecimal(out var d)||d<0||d>=1_000_000_000_000m||whole&&d!=decimal.Truncate(d))throw new InvalidDataException("历史数值无效");
  return (whole?decimal.Truncate(d):d).ToString(CultureInfo.InvariantCulture);
 }
 // Requested items the response holds no rows for.
 static IEnumerable<string> Missing(JsonElement root,IEnumerable<string> ids){
  var tables=new[]{"items","daily_items","trend_daily_items"}.Select(k=>root.TryGetProperty(k,out var t)?t:default)
   .Concat(root.TryGetProperty("series",out var s)&&s.ValueKind==JsonValueKind.Object?s.EnumerateObject().Select(x=>x.Value):Enumerable.Empty<JsonElement>())
   .Where(t=>t.ValueKind==JsonValueKind.Object).ToArray();
  return ids.Where(id=>!tables.Any(t=>t.TryGetProperty(id,out var v)&&(v.ValueKind==JsonValueKind.Array?v.GetArrayLength()>0:v.ValueKind==JsonValueKind.Object&&v.EnumerateObject().Any())));
 }
 // A partial download lists the items it could not deliver; their last-good rows of the same market are kept.
 internal static string MergeMissing(string existing,string incoming){
  var pending=Regex.Match(incoming,@"(?m)^-- Pending history: (forever\.[a-z]+\.[a-z]+\.[a-z]+)\|([0-9,]+)\r?$");
  if(!pending.Success)return incoming;
  var market=pending.Groups[1].Value;var key="[\""+market+"\"]={";var old=TieredDeskHistory.Compact(existing);
  foreach(var section in HistoryRetention.Sections){
   var kept=HistoryRetention.Read(old,section).GetValueOrDefault(market);var current=HistoryRetention.Read(incoming,section);
   var add=string.Concat(pending.Groups[2].Value.Split(',').Where(id=>kept?.ContainsKey(id)==true&&current.GetValueOrDefault(market)?.ContainsKey(id)!=true)
    .Select(id=>"["+id+"]={"+kept![id]+"},"));
   var at=Regex.Match(incoming,@"(?<![A-Za-z_])"+section+@"=\{");
   if(add.Length==0||!at.Success)continue;
   incoming=current.ContainsKey(market)?incoming.Insert(incoming.IndexOf(key,at.Index,StringComparison.Ordinal)+key.Length,add):incoming.Insert(at.Index+at.Length,key+add+"},");
  }
  return incoming;
 }
 internal static string SyncId(string json,Request request)=>PluginUpdates.Hash(Encoding.UTF8.GetBytes(request.At+"|"+request.Market+"|"+request.Items+"\n"+json));
 internal static string? LoadedId(string text){var m=Regex.Match(text,@"MeltaToDeskSyncAck\s*=\s*""([a-f0-9]{64})""");return m.Success?m.Groups[1].Value:null;}
 internal static string Coverage(string json,Request request){
  using var document=JsonDocument.Parse(json);var ids=request.Items.Split(',');var missing=Missing(document.RootElement,ids).Count();
  return $"{ids.Length-missing}/{ids.Length}"+(missing>0?$"，{missing} 个暂无数据":"");
 }
 internal static string Target(string folder)=>Path.Combine(Games.AddonDirectory(folder),"MELTATO","MeltaToDeskHistory.lua");
 // Disk maintenance: history itself is last-good whatever its age; only temporary files of interrupted writes go.
 internal static void Prune(string folder){
  var meltato=Path.GetDirectoryName(Target(folder))!;
  if(Directory.Exists(meltato))foreach(var stale in Directory.GetFiles(meltato,"MeltaToDeskHistory.lua.*.tmp"))File.Delete(stale);
 }
 // Replaces the complete file, and only with text that is nothing but history data.
 internal static void Write(string folder,string lua){
  var text=TieredDeskHistory.Compact(lua);
  var head=Regex.Match(text,@"\AMeltaToDeskHistory=\{version=[123],generated_at=[0-9]+(?:,intraday_period=3600)?(?:,sync_id=""[a-f0-9]{64}"")?");
  if(!head.Success)throw new InvalidDataException("历史文件格式无效");
  var names=HistoryRetention.Sections.Concat(TieredDeskHistory.Policy.Select(p=>p.Key)).ToArray();var seen=new HashSet<string>();var i=head.Length;
  for(Match s;(s=new Regex(@"\G,([a-z_0-9]+)=\{").Match(text,i)).Success;i=HistoryRetention.Close(text,s.Index+s.Length-1)+1)
   if(!names.Contains(s.Groups[1].Value)||!seen.Add(s.Groups[1].Value))throw new InvalidDataException("历史文件格式无效");
  if(text.Substring(i)!="}")throw new InvalidDataException("历史文件格式无效");
  foreach(var section in seen)HistoryRetention.Read(text,section);
  var path=Target(folder);
  if(!File.Exists(Path.Combine(Path.GetDirectoryName(path)!,"MELTATO.toc")))throw new IOException("插件目录暂不可用");
  var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{File.WriteAllText(temporary,lua,new UTF8Encoding(false));File.Move(temporary,path,true);}
  finally{if(File.Exists(temporary))File.Delete(temporary);}
 }
}
