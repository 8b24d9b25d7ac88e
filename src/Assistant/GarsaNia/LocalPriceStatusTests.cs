namespace GarsaNia;
// The local reference-price status: what the price file holds, how the engine words it, and the main window's price label.
static class LocalPriceStatusTests
{
 static string Prices(string market,long at)=>WebMarketPrices.ToLua("{\"version\":1,\"generated_at\":"+at+",\"markets\":{\""+market+"\":{\"as_of\":"+at+",\"items\":{\"123\":[100,7],\"456\":[200,7]}}}}");
 static void WithGame(Action<string> test)
 {
  var previous=LocalStore.Root;var root=Path.Combine(Path.GetTempPath(),"meltato-price-status-"+Guid.NewGuid().ToString("N"));
  LocalStore.Root=Path.Combine(root,"data");Directory.CreateDirectory(LocalStore.Queue);
  var game=Path.Combine(root,"_forever_");Directory.CreateDirectory(Path.Combine(Games.AddonDirectory(game),"MELTATO"));
  try{test(game);}finally{LocalStore.Root=previous;InstallFiles.DeleteTree(root);}
 }
 static string PriceFile(string game)=>Path.Combine(Games.AddonDirectory(game),"MELTATO","MeltaToWebPrices.lua");
 internal static void Run(Action<bool,string> check)=>WithGame(game=>
 {
  long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
  var inspector=new WebMarketPrices.LocalInspector();
  var preferences=new Preferences{GameFolders=[game]};
  using var engine=new SyncEngine(preferences);
  check(!inspector.Read(game).HasData()&&inspector.Read(game).Error==""&&engine.ReferenceDisplay(game)==("等待更新",false,false),"missing local price file is waiting, not an error");
  File.WriteAllText(PriceFile(game),Prices("forever.normal.horde.cn",now));
  var data=inspector.Read(game);
  check(data.HasData("forever.normal.horde.cn")&&!data.HasData("forever.pvp.horde.cn")&&data.Details.Contains("forever.normal.horde.cn · 2 件物品"),"local prices are counted per market");
  File.WriteAllText(PriceFile(game),Prices("forever.pvp.horde.cn",now)+"\n");
  check(inspector.Read(game).HasData("forever.pvp.horde.cn")&&engine.ReferenceDisplay(game).Text=="已有 1 个市场参考价","a rewritten price file is read again");
  File.WriteAllText(PriceFile(game),"MeltaToWebPrices={version=1};os.execute('bad')");
  check(inspector.Read(game).Error.StartsWith("无法确认本地参考价")&&engine.ReferenceDisplay(game) is{Warning:true,Stale:false},"an unreadable price file warns without claiming stale prices");
  File.WriteAllText(PriceFile(game),Prices("forever.normal.horde.cn",now));
  preferences.ReferenceUpdates["market"]=new ReferenceUpdate();
  check(engine.ReferenceDisplay(game)==("扫描已确认 · 等待参考价",false,false)&&engine.PriceStatus.Contains("等待更新该市场"),"a confirmed scan waits for its market's prices");
  preferences.ReferenceUpdates["market"].LastError="下载失败：HTTP 503";
  check(engine.ReferenceDisplay(game)==("待重试 · 保留上次数据",true,true)&&engine.PriceStatus.Contains("更新待重试"),"a failed download keeps the local prices and is marked stale");
  preferences.ReferenceUpdates.Clear();
  var saved=Path.Combine(game,"WTF","Account","TEST","SavedVariables");Directory.CreateDirectory(saved);
  File.WriteAllText(Path.Combine(saved,"MELTATO.lua"),"MeltaToDeskRequest = \""+now+"|forever.pvp.alliance.tw|123\"\n");
  check(engine.PriceMarket(game)=="forever.pvp.alliance.tw"&&engine.ReferenceDisplay(game).Text=="本市场暂无参考价","the addon's market decides whether its prices are present");
 });
 internal static void RunUi(Action<bool,string> check)=>WithGame(game=>
 {
  long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
  File.WriteAllText(PriceFile(game),Prices("forever.normal.horde.cn",now));
  Color? PriceColor(bool failed)
  {
   var preferences=new Preferences{GameFolders=[game]};
   if(failed)preferences.ReferenceUpdates["market"]=new ReferenceUpdate{LastError="下载失败：HTTP 503"};
   LocalStore.Save(preferences);
   var window=new MainForm(false,LocalStore.Load());
   try{return All(window).OfType<Label>().FirstOrDefault(l=>l.Text==(failed?"待重试 · 保留上次数据":"已有 1 个市场参考价"))?.ForeColor;}
   finally{window.Exit();window.Dispose();}
  }
  check(PriceColor(false)==Theme.Green,"the price label shows local prices in green");
  check(PriceColor(true)==Color.FromArgb(236,187,113),"the price label warns when an update must be retried");
 });
 static IEnumerable<Control> All(Control parent)=>parent.Controls.Cast<Control>().SelectMany(c=>All(c).Prepend(c));
}
