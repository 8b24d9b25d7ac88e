using System.Diagnostics;
using System.Text;
using System.Text.Json;
namespace GarsaNia;
static class Program{[STAThread]static void Main(string[] args){
 if(args.Contains("--scan-summary-test")){
  var report=new List<string>();var reportPath=Path.Combine(AppContext.BaseDirectory,"scan-summary-self-test.txt");
  try{ScanSummaryTests.Run((condition,label)=>{if(!condition)throw new Exception(label);report.Add("PASS "+label);File.WriteAllLines(reportPath,report,Encoding.UTF8);});File.WriteAllLines(reportPath,report,Encoding.UTF8);}
  catch(Exception ex){File.WriteAllText(reportPath,ex.ToString(),Encoding.UTF8);Environment.ExitCode=1;}
  return;
 }

 if(args.Length==3&&args[0]=="--scan-summary-file"){
  var stopwatch=new System.Diagnostics.Stopwatch();stopwatch.Start();
  var json=File.ReadAllText(args[1],Encoding.UTF8);
  var summary=ScanSummary.BuildLatest(json);
  var summaryJson=JsonSerializer.Serialize(summary);File.WriteAllText(args[2],summaryJson,new UTF8Encoding(false));
  var wireJson=ScanSummary.SerializeCompact(summary);File.WriteAllText(args[2]+".wire.json",wireJson,new UTF8Encoding(false));
  stopwatch.Stop();File.WriteAllText(args[2]+".stats",JsonSerializer.Serialize(new{raw=Encoding.UTF8.GetByteCount(json),normal=Encoding.UTF8.GetByteCount(summaryJson),wire=Encoding.UTF8.GetByteCount(wireJson),ms=stopwatch.Elapsed.TotalMilliseconds,listings=summary.ListingCount,rows=summary.ItemCount}),new UTF8Encoding(false));return;
 }

 if(args.Length==3&&args[0]=="--scan-summary-v2-file"){
  var stopwatch=new System.Diagnostics.Stopwatch();stopwatch.Start();
  var latest=ScanReader.Parse(File.ReadAllText(args[1],Encoding.UTF8)).OrderByDescending(v=>v.Transfer.Timestamp).FirstOrDefault();
  if(latest.Transfer==null)throw new InvalidDataException("本地文件中没有扫描记录");
  var v2=ScanSummaryV2.Build(latest.Scan);File.WriteAllText(args[2],v2,new UTF8Encoding(false));stopwatch.Stop();
  using var doc=JsonDocument.Parse(v2);
  File.WriteAllText(args[2]+".stats",JsonSerializer.Serialize(new{raw=Encoding.UTF8.GetByteCount(v2),ms=stopwatch.Elapsed.TotalMilliseconds,lc=doc.RootElement.GetProperty("lc").GetInt32(),ic=doc.RootElement.GetProperty("ic").GetInt32()}),new UTF8Encoding(false));
  return;
 }

 if(args.Length==2&&args[0]=="--wait-installer"&&int.TryParse(args[1],out var waitPid)){
  try{using var installer=Process.GetProcessById(waitPid);installer.WaitForExit(30000);}catch(ArgumentException){}
 }
 ApplicationConfiguration.Initialize();
 try{if(SoftwareUpdate.Apply(args))return;}catch(Exception ex){var path="";try{Directory.CreateDirectory(LocalStore.Root);path=Path.Combine(LocalStore.Root,"update-error.txt");File.WriteAllText(path,$"{DateTimeOffset.Now}\nUpdater: {SoftwareUpdate.DisplayVersion}\nTarget: {(args.Length>2?args[2]:"")}\n{ex}");}catch{}MessageBox.Show("更新未完成："+ex.Message+(path.Length>0?"\n\n错误详情："+path:""),Assets.WindowTitle);return;}
 if(args.Length==2&&(args[0]=="--startup-self-test"||args[0]=="--startup-cancel-self-test")){try{StartupContext.SelfTest(args[1],args[0]=="--startup-cancel-self-test");}catch(Exception ex){File.WriteAllText(args[1],ex.ToString());Environment.ExitCode=1;}return;}
 if(args.Contains("--self-test")||args.Contains("--self-test-portable")){try{SelfTest.Run(args.Contains("--self-test-portable"));}catch(Exception ex){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"self-test.txt"),ex.ToString());Environment.ExitCode=1;}return;}
 if(args.Length==2&&(args[0]=="--preview"||args[0]=="--preview-setup")){using var form=new MainForm(true);if(args[0]=="--preview-setup")form.PreviewSetup();form.Show();form.PerformLayout();Application.DoEvents();using var bitmap=new Bitmap(form.Width,form.Height);if(Path.DirectorySeparatorChar=='/'){form.Refresh();using var graphics=Graphics.FromImage(bitmap);graphics.CopyFromScreen(form.Location,Point.Empty,form.Size);}else form.DrawToBitmap(bitmap,new(Point.Empty,form.Size));bitmap.Save(args[1]);form.Close();return;}// Mono's DrawToBitmap paints no child controls
 bool firstInstance;using var instanceMutex=new Mutex(false,@"Local\GarsaNia.Assistant");try{firstInstance=instanceMutex.WaitOne(0);}catch(AbandonedMutexException){firstInstance=true;}if(!firstInstance){InstanceSignals.Activate();return;}
 Application.ThreadException+=(_,e)=>{var detail="";try{Directory.CreateDirectory(LocalStore.Root);File.WriteAllText(Path.Combine(LocalStore.Root,"last-error.txt"),DateTimeOffset.Now+"\nVersion: "+SoftwareUpdate.DisplayVersion+"\n"+e.Exception);detail="\n错误详情已保存到："+Path.Combine(LocalStore.Root,"last-error.txt");}catch{}MessageBox.Show("助手遇到问题："+e.Exception.GetType().Name+"。请重新打开；已保存的扫描仍保留。"+detail,Assets.WindowTitle);};
 try{Application.Run(new StartupContext());}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException){MessageBox.Show("助手暂时无法读取本机配置。请保留本机数据，不要删除待上传扫描。\n"+ex.Message,Assets.WindowTitle,MessageBoxButtons.OK,MessageBoxIcon.Warning);}
}}
