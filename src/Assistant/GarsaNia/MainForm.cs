/*
 * Runs the synchronizer's main window. It has a setup page that finds the game's AddOns folder and
 * installs the plugin, and a sync page that shows upload and download status and today's transfer
 * records. The constructor builds every control and wires its events. Outside preview it also
 * starts a five-second timer that checks for updates, rediscovers game folders, rechecks the
 * plugin and calls engine.Tick. Engine changes go through RequestRender, which merges them into
 * one Render on the UI thread. RenderFolder sets pluginReady, which decides which page is shown; a
 * user close hides the form to the tray, and Exit stops the engine before really closing.
 */
using System.Diagnostics;
using System.Text.Json;
using Bitmap = System.Drawing.Bitmap;

namespace GarsaNia;

sealed class MainForm : Form
{
 /// <summary>
 /// In preview the form shows sample data and skips saving settings, the tray icon, the timer and
 /// update checks. authorizing is set while a login runs, and loginCancellation lets a second click
 /// on the login button, or closing the form, cancel that login.
 /// </summary>
 readonly bool preview,localAccountPreview=true;bool authorizing;CancellationTokenSource? loginCancellation;
 readonly Preferences settings;
 readonly SyncEngine engine;
 /// <summary>
 /// Fires every 5000 ms; it is started only outside preview, and the required-update dialog pauses
 /// it.
 /// </summary>
 readonly System.Windows.Forms.Timer timer=new(){Interval=5000};
 readonly NotifyIcon tray=new();readonly GameFolderMenu gameFolderMenu=new();
 /// <summary>
 /// exiting lets OnFormClosing really close instead of hiding. pluginReady is written only by
 /// RenderFolder and PreviewSetup. renderQueued and renderDirty let RequestRender merge many engine
 /// changes into one Render.
 /// </summary>
 bool exiting,pluginReady,syncPage,renderQueued,renderDirty;
 /// <summary>
 /// Holds the open dialog, so a repeated requirement event activates it instead of stacking a
 /// second modal.
 /// </summary>
 RequiredUpdateDialog? requiredUpdateDialog;
 readonly TableLayoutPanel root;readonly Card gameCard;
 /// <summary>
 /// These row containers are shown and hidden as a group by ShowSetupPage and ShowSyncPage; they
 /// are assigned later in the constructor.
 /// </summary>
 Control syncState=null!,syncSteps=null!,syncRecords=null!;
 readonly Label status=Theme.Label("正在准备同步",12,true),metrics=Theme.Label("0 待上传     0 已收录",11),folderInfo=Theme.Label("尚未找到游戏目录",10),pluginInfo=Theme.Label("插件尚未检测",10);
 readonly ComboBox folderSelect=new(){DropDownStyle=ComboBoxStyle.DropDownList};
 readonly SoftButton folderMenu=new("尚未选择 AddOns 目录  ▾"),retry=new("重试待上传"),login=new("登录"){Size=new Size(96,48),Location=new Point(720,14)},install=new("安装咕咕赚钱助手插件");
 readonly DataGridView records=new();
 readonly Label emptyRecords=Theme.Label("今天还没有上传记录\n收到新的扫描后，上传结果会显示在这里",11);
 readonly Label lastUpload=Theme.Label("尚无上传记录",9),downloadDetail=Theme.Label("",9);
 /// <summary>
 /// JSON of the transfers currently listed; Render rebuilds the grid rows only when it changes, so
 /// idle ticks leave the rows untouched.
 /// </summary>
 string recordsSignature="";
 /// <summary>
 /// RenderFolder skips rechecking the same folder within 30 seconds of its last check unless
 /// forced.
 /// </summary>
 DateTime folderCheckedAt=DateTime.MinValue;string checkedFolder="";
 /// <summary>
 /// Blocks a second discovery while one runs; the timer starts a new one a minute after
 /// lastFolderDiscovery.
 /// </summary>
 bool discoveringFolders;
 DateTime lastFolderDiscovery=DateTime.MinValue;
 /// <summary>
 /// While an update check runs, or once a new program version is found, Render leaves the update
 /// button text alone.
 /// </summary>
 bool updating;
 bool programUpdateFound;
 readonly SoftButton proceed=new("进入同步界面",true);
 readonly Label setupHint=Theme.Label("检测插件后，才能开始同步",12,true);
 readonly ToolTip tips=new();
 readonly Label historyDownload=Theme.Label("等待插件请求",10),priceDownload=Theme.Label("等待更新",10),versions=Theme.Label("",9);
 readonly SoftButton updateButton=new("检查更新");
 /// <summary>
 /// The timer checks again once 12 hours have passed. Setting this to MinValue forces a check on
 /// the next tick, and a failed check moves it so a retry comes five minutes later.
 /// </summary>
 DateTime lastUpdateCheck=DateTime.MinValue;
 /// <summary>
 /// Keeps Exit from running twice, and stops the required-update dialog from restarting the timer
 /// during shutdown.
 /// </summary>
 bool stopping;

 internal MainForm(bool preview=false,Preferences? loaded=null)
 {
  this.preview=preview;
  // Preview uses blank preferences; otherwise the caller's loaded settings are used, or they are
  // read from LocalStore.
  settings=preview?new():loaded??LocalStore.Load();
  // Consent is marked and saved on every real start.
  if(!preview){settings.Consent=true;settings.ConsentReviewed=true;LocalStore.Save(settings);}
  engine=new(settings);
  // The event can arrive off the UI thread, so the dialog is marshalled through BeginInvoke when
  // needed.
  engine.UpdateRequired+=requirement=>
  {
   if(IsDisposed)return;
   if(InvokeRequired)BeginInvoke(()=>ShowRequiredUpdate(requirement));
   else ShowRequiredUpdate(requirement);
  };
  Text="咕咕赚钱助手同步器";Icon=Assets.AppIcon();BackColor=Theme.Background;ForeColor=Theme.Text;Font=Theme.Font(10);AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new(1120,900);MinimumSize=new(1060,840);StartPosition=FormStartPosition.CenterScreen;
  root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new(28,20,28,16),BackColor=Theme.Background};
  root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  // Row heights are: header 100, status cards 110, game card 180, steps 130, records take the
  // rest, footer 46. The page methods later rewrite rows 1 to 3.
  foreach(var height in new[]{100,110,180,130})root.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
  root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,46));
  Controls.Add(root);
  // Header
  var header=new Panel{Dock=DockStyle.Fill};
  header.Controls.Add(new PictureBox{Image=Assets.Logo(),SizeMode=PictureBoxSizeMode.Zoom,Location=new(0,8),Size=new(60,60)});
  var title=Theme.Label("咕咕赚钱助手同步器",20,true);title.Location=new(72,14);title.Size=new(560,48);header.Controls.Add(title);
  tips.SetToolTip(login,"登录咕咕账户获得更多权益");
  // While a login is in progress, clicking again cancels it instead of starting another.
  login.Click+=async(_,_)=>await LoginAccount();login.Visible=localAccountPreview;header.Controls.Add(login);
  RenderAccount();
  var website=new SoftButton("打开咕咕交易所网站",true){Anchor=AnchorStyles.Top|AnchorStyles.Right,Location=new(810,14),Size=new(250,48),Font=Theme.Font(11,FontStyle.Bold)};
  website.Click+=async(_,_)=>
  {
   try
   {
    // Use the live endpoint until the local account service is explicitly chosen.
    string url;
    using(var loginService=new AccountLogin(settings))url=localAccountPreview?await loginService.WebsiteUrl():"https://www.auction-assistant.example";
    Process.Start(new ProcessStartInfo(url){UseShellExecute=true});
   }
   catch(Exception ex){MessageBox.Show("账户服务暂不可用："+ex.Message,Text);}
  };header.Controls.Add(website);
  // Keeps the website button flush right and the login button 16 px to its left.
  header.Resize+=(_,_)=>{website.Left=header.Width-website.Width;login.Left=website.Left-login.Width-16;};
  root.Controls.Add(header,0,0);
  // Lays out the arrow, heading, direction and description at fixed positions; the arrow points up
  // only when icon is the up arrow.
  static void Caption(Card card,string icon,string heading,string direction,string detail)
  {
   var arrow=new SyncDirectionIcon(icon=="↑");
   arrow.SetBounds(18,16,44,44);card.Controls.Add(arrow);
   var h=Theme.Label(heading,14,true);h.SetBounds(72,14,150,30);card.Controls.Add(h);
   var dir=Theme.Label(direction,9);dir.ForeColor=Theme.Muted;dir.SetBounds(72,44,330,23);card.Controls.Add(dir);
   var d=Theme.Label(detail,10);d.ForeColor=Theme.Muted;d.SetBounds(20,72,460,42);d.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;card.Controls.Add(d);
  }
  // Places the panel at y 126, below the caption text; the card Resize handlers below keep it 32
  // px narrower than the card.
  StatusPanel AddStatusPanel(Card card)
  {
   var panel=new StatusPanel();
   panel.SetBounds(16,126,492,146);panel.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;card.Controls.Add(panel);
   return panel;
  }
  // Sync status
  var stateRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=new(0,0,0,14)};
  stateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));stateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
  Card uploadCard=new Card{Dock=DockStyle.Fill,Margin=new(0,0,7,0)},downloadCard=new Card{Dock=DockStyle.Fill,Margin=new(7,0,0,0)};
  Caption(uploadCard,"↑","上传扫描","游戏插件 → 网站","扫描拍卖行并上传服务器，获取最新拍卖行分析数据。");
  Caption(downloadCard,"↓","下载数据","网站 → 游戏插件","获取网站数据，补充行情与插件基础资料。");
  StatusPanel uploadPanel=AddStatusPanel(uploadCard),downloadPanel=AddStatusPanel(downloadCard);
  // The 32 px leaves a 16 px margin on each side, and the width is clamped to at least 100 so a
  // tiny card cannot give a negative width.
  uploadCard.Resize+=(_,_)=>uploadPanel.Width=Math.Max(100,uploadCard.ClientSize.Width-32);
  downloadCard.Resize+=(_,_)=>downloadPanel.Width=Math.Max(100,downloadCard.ClientSize.Width-32);
  status.SetBounds(16,8,440,44);status.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;status.Font=Theme.Font(11,FontStyle.Bold);
  uploadPanel.Controls.Add(status);
  metrics.SetBounds(16,64,440,28);metrics.Font=Theme.Font(10);metrics.ForeColor=Theme.Muted;uploadPanel.Controls.Add(metrics);
  // Puts a muted caption at x 16 and its value at x 144, with an ellipsis so long values do not
  // overflow.
  void Row(string label,Label value,int y)
  {
   var l=Theme.Label(label,10);l.ForeColor=Theme.Muted;l.SetBounds(16,y,120,26);downloadPanel.Controls.Add(l);
   value.SetBounds(144,y,300,26);value.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;value.AutoEllipsis=true;downloadPanel.Controls.Add(value);
  }
  Row("",historyDownload,8);Row("",priceDownload,36);Row("基础资料",Theme.Label("随插件更新 · "+Games.LatestPluginVersion,10),64);
  downloadDetail.SetBounds(16,100,440,40);downloadDetail.ForeColor=Theme.Muted;downloadPanel.Controls.Add(downloadDetail);
  // lastUpload sits at the same position in the upload panel that downloadDetail uses in the
  // download panel, so both cards line up.
  lastUpload.SetBounds(16,100,440,40);lastUpload.ForeColor=Theme.Muted;uploadPanel.Controls.Add(lastUpload);
  stateRow.Controls.Add(uploadCard,0,0);stateRow.Controls.Add(downloadCard,1,0);root.Controls.Add(stateRow,0,1);syncState=stateRow;
  // Game setup
  gameCard=new Card{Dock=DockStyle.Fill,Margin=new(0,0,0,14)};
  var gameTitle=Theme.Label("安装咕咕赚钱助手插件",16,true);gameTitle.Location=new(20,12);gameTitle.Size=new(400,36);gameCard.Controls.Add(gameTitle);
  var chooseFolder=new SoftButton("选择 AddOns 目录"){Location=new(20,50),Size=new(170,46)};chooseFolder.Click+=(_,_)=>ChooseFolder();gameCard.Controls.Add(chooseFolder);
  folderMenu.Location=new(204,50);folderMenu.Size=new(620,46);folderMenu.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
  gameCard.Controls.Add(folderMenu);
  // With no known folders it goes straight to the folder picker; otherwise it drops a menu of the
  // known folders, plus an entry that opens the picker.
  folderMenu.Click+=(_,_)=>
  {
   if(settings.GameFolders.Count==0){ChooseFolder();return;}
   gameFolderMenu.SetFolders(settings.GameFolders,folder=>SelectChosenFolder(folder),ChooseFolder);
   gameFolderMenu.Show(folderMenu,new Point(0,folderMenu.Height));
  };
  install.Location=new(664,50);install.Anchor=AnchorStyles.Top|AnchorStyles.Right;install.Size=new(250,46);install.Click+=(_,_)=>InstallPlugin();gameCard.Controls.Add(install);
  // The install button stays 270 px from the right edge, and the folder button fills the space up
  // to it with a minimum of 200 px. For example, a card 1064 wide gives install.Left 794 and a
  // folder button width of 576.
  gameCard.Resize+=(_,_)=>{install.Left=gameCard.Width-270;folderMenu.Width=Math.Max(200,install.Left-218);};
  folderInfo.Location=new(22,102);folderInfo.Size=new(1000,26);folderInfo.ForeColor=Theme.Muted;gameCard.Controls.Add(folderInfo);
  pluginInfo.Location=new(22,130);pluginInfo.Size=new(1000,26);pluginInfo.ForeColor=Theme.Muted;gameCard.Controls.Add(pluginInfo);
  root.Controls.Add(gameCard,0,2);
  setupHint.Location=new(22,164);setupHint.Size=new(690,40);setupHint.ForeColor=Theme.Accent;gameCard.Controls.Add(setupHint);
  // Rechecks the folder first (this may reuse the 30-second cache), switches pages only when the
  // plugin is ready, and then runs one engine tick at once.
  proceed.Location=new(20,216);proceed.Size=new(210,48);proceed.Click+=async(_,_)=>
  {
   RenderFolder();
   if(!pluginReady)return;
   ShowSyncPage();
   if(!preview)await engine.Tick(false);
  };
  gameCard.Controls.Add(proceed);
  // Records
  syncSteps=new Panel();root.Controls.Add(syncSteps,0,3);
  var recordsPage=new Panel{Dock=DockStyle.Fill,Margin=new(0)};
  var recordsHeader=new Panel{Dock=DockStyle.Top,Height=46};
  var recordsBody=new Panel{BackColor=Theme.Panel,Dock=DockStyle.Fill};
  var recordsHeading=Theme.Label("今日上传记录",12,true);recordsHeading.Size=new(180,36);
  recordsHeader.Controls.Add(recordsHeading);var changeFolder=new SoftButton("更改游戏目录"){Name="changeGameFolderButton",Size=new(180,36),Anchor=AnchorStyles.Right|AnchorStyles.Top};
  changeFolder.Click+=(_,_)=>ChooseFolder();recordsHeader.Controls.Add(changeFolder);
  recordsHeader.Resize+=(_,_)=>changeFolder.Left=Math.Max(0,recordsHeader.ClientSize.Width-changeFolder.Width);
  tips.SetToolTip(changeFolder,"重新选择游戏的 Interface\\AddOns 文件夹");
  recordsPage.Controls.Add(recordsBody);recordsPage.Controls.Add(recordsHeader);root.Controls.Add(recordsPage,0,4);syncRecords=recordsPage;
  ConfigureRecords();records.Dock=DockStyle.Fill;
  var recordBar=new Panel{Dock=DockStyle.Bottom,Height=60,BackColor=Theme.Panel};
  // Retry marks the pending transfers for another try, then ticks so the upload starts without
  // waiting for the timer.
  retry.Location=new(12,7);retry.Size=new(144,44);retry.Click+=async(_,_)=>{engine.Retry();await engine.Tick(false);};recordBar.Controls.Add(retry);
  var recordNote=Theme.Label("仅显示今日及未完成记录；同步计时从助手发现数据开始，不含扫描后等待重载。",9);recordNote.Location=new(172,10);recordNote.Size=new(750,30);recordNote.ForeColor=Theme.Muted;recordBar.Controls.Add(recordNote);
  // When the retry button is hidden, the note slides left to x 12 and widens to fill the bar.
  retry.VisibleChanged+=(_,_)=>
  {
   recordNote.Left=retry.Visible?172:12;
   recordNote.Width=recordBar.Width-recordNote.Left-12;
  };
  emptyRecords.Dock=DockStyle.Fill;emptyRecords.TextAlign=ContentAlignment.MiddleCenter;emptyRecords.ForeColor=Theme.Muted;
  recordsBody.Controls.Add(records);recordsBody.Controls.Add(emptyRecords);recordsBody.Controls.Add(recordBar);
  // Footer
  var footer=new Panel{Dock=DockStyle.Fill};versions.Text="同步器 "+SoftwareUpdate.DisplayVersion+"  ·  插件 未检测";versions.Location=new(0,10);versions.Size=new(690,26);versions.ForeColor=Theme.Muted;footer.Controls.Add(versions);root.Controls.Add(footer,0,5);
  var autoStart=new CheckBox{Text="开机自动启动",Name="autoStartCheckBox",AutoSize=true,ForeColor=Theme.Text,BackColor=Color.Transparent,Checked=!preview&&LocalStore.AutoStartEnabled,Anchor=AnchorStyles.Top|AnchorStyles.Right};
  autoStart.Location=new(800,10);
  footer.Controls.Add(autoStart);footer.Resize+=(_,_)=>autoStart.Left=footer.Width-autoStart.Width-4;
  var autoUpdate=new CheckBox{Text="自动更新",AutoSize=true,ForeColor=Theme.Text,BackColor=Color.Transparent,Checked=settings.AutoUpdate};
  // Lays the footer out from right to left: auto-start 4 px from the edge, auto-update 18 px
  // before it, the update button 20 px before that. The version text fills what is left, at least
  // 180 px, and everything is centred vertically.
  void LayoutFooter()
  {
   autoStart.Left=footer.Width-autoStart.Width-4;autoStart.Top=(footer.ClientSize.Height-autoStart.Height)/2;
   autoUpdate.Location=new Point(autoStart.Left-autoUpdate.Width-18,(footer.ClientSize.Height-autoUpdate.Height)/2);
   updateButton.Location=new Point(autoUpdate.Left-updateButton.Width-20,(footer.ClientSize.Height-updateButton.Height)/2);
   versions.SetBounds(0,(footer.ClientSize.Height-26)/2,Math.Max(180,updateButton.Left-12),26);
  }
  footer.Controls.Add(autoUpdate);footer.Controls.Add(updateButton);updateButton.Size=new(185,34);
  footer.Resize+=(_,_)=>LayoutFooter();
  LayoutFooter();
  // Resetting lastUpdateCheck makes the next timer tick run an automatic check right away.
  autoUpdate.CheckedChanged+=(_,_)=>
  {
   settings.AutoUpdate=autoUpdate.Checked;
   if(!preview){LocalStore.Save(settings);lastUpdateCheck=DateTime.MinValue;}
  };
  tips.SetToolTip(updateButton,"检查同步器和插件更新");
  tips.SetToolTip(autoUpdate,"自动检查同步器新版并询问是否升级；插件直接安装，安装后请在游戏内输入 /reload。关闭后可点击检查更新手动更新。行情同步不受影响。");
  updateButton.Click+=async(_,_)=>await CheckUpdate(true);
  // Set while code puts the box back to its stored value, so that the change does not call
  // engine.AutoStart again.
  bool changingAutoStart=false;
  autoStart.CheckedChanged+=(_,_)=>
  {
   if(preview||changingAutoStart)return;
   try{engine.AutoStart(autoStart.Checked);}
   catch(Exception ex)
   {
    changingAutoStart=true;autoStart.Checked=LocalStore.AutoStartEnabled;changingAutoStart=false;
    MessageBox.Show("无法修改开机启动："+ex.Message,Text);
   }
  };
  // Startup registration can change outside this form, so the checkbox is re-read from LocalStore
  // each time the window is activated.
  Activated+=(_,_)=>
  {
   if(preview)return;
   changingAutoStart=true;autoStart.Checked=LocalStore.AutoStartEnabled;changingAutoStart=false;
  };
  // A different folder means a different plugin install and price market, so both are refreshed.
  folderSelect.SelectedIndexChanged+=(_,_)=>{RenderFolder();RenderReferencePrice();};
  if(preview)
  {
   // Sample folder and transfer for preview; setting the environment variable to "1" clears the
   // records to show the empty state instead.
   settings.GameFolders.Add(@"C:\Program Files (x86)\World of Warcraft\_forever_");
   settings.Transfers.Add(new(){Id="preview-scan",Market="Classic Beta PvE|Alliance|test",Count=98197,Timestamp=DateTimeOffset.UtcNow.ToUnixTimeSeconds()-300,Status="上传成功",Detail="公共行情已接收"});
   if(Environment.GetEnvironmentVariable("MELTATO_PREVIEW_EMPTY")=="1")settings.Transfers.Clear();
   status.Text="已连接 · 等待新的扫描";
  }
  else
  {
   DiscoverGameFolders();
   engine.Changed+=RequestRender;
   // Renders skipped while the form was hidden are replayed once it becomes visible.
   VisibleChanged+=(_,_)=>{if(Visible&&renderDirty)RequestRender();};
   tray.Icon=Assets.AppIcon();tray.Text="咕咕赚钱助手同步器";tray.Visible=true;
   var menu=new ContextMenuStrip();menu.Items.Add("打开助手",null,(_,_)=>ShowWindow());menu.Items.Add("退出助手",null,(_,_)=>Exit());tray.ContextMenuStrip=menu;tray.DoubleClick+=(_,_)=>ShowWindow();
   // Order on each tick: an update check every 12 hours, folder discovery every minute, a cached
   // folder recheck, then an engine tick. If the plugin was not ready before the tick, the folder
   // is force-rechecked and the form moves to the sync page once the plugin is ready.
   timer.Tick+=async(_,_)=>
   {
    if(DateTime.UtcNow-lastUpdateCheck>TimeSpan.FromHours(12))await CheckUpdate(false);
    if(DateTime.UtcNow-lastFolderDiscovery>TimeSpan.FromMinutes(1))DiscoverGameFolders();
    RenderFolder();var wasReady=pluginReady;
    await engine.Tick(false);if(!wasReady)
    {
     RenderFolder(true);
     if(pluginReady)ShowSyncPage();
    }
   };
   timer.Start();
   Shown+=async(_,_)=>
   {
    // With --tray the window hides after the first update check; the engine still ticks and the
    // plugin is checked.
    await CheckUpdate(false);if(Environment.GetCommandLineArgs().Contains("--tray"))Hide();
    await engine.Tick(false);RenderFolder(true);if(pluginReady)ShowSyncPage();
   };
  }
  // The first Render fills the folder list and runs RenderFolder, which sets pluginReady before
  // the page is chosen.
  Render();if(pluginReady)ShowSyncPage();else ShowSetupPage();
 }
 void RenderAccount()
 {
  // A non-empty token counts as logged in; the tooltip then shows the account and offers to log
  // out.
  login.Text=settings.LocalAccountToken.Length>0?"已登录":"登录";login.Invalidate();
  tips.SetToolTip(login,settings.LocalAccountToken.Length>0?settings.LocalAccountEmail+"\n账户 ID："+settings.LocalAccountId+"\n点击可退出账户":"登录咕咕账户获得更多权益");
 }
 /// <summary>
 /// Validates the stored session first. A logged-in account is offered logout; otherwise a browser
 /// login is awaited with a cancellable token. A cancelled login ends silently, and the finally
 /// block always resets the button.
 /// </summary>
 async Task LoginAccount()
 {
  if(preview)return;
  if(authorizing){loginCancellation?.Cancel();return;}
  authorizing=true;
  using var account=new AccountLogin(settings);
  try
  {
   await account.Validate();RenderAccount();
   if(settings.LocalAccountToken.Length>0)
   {
    if(MessageBox.Show("邮箱："+settings.LocalAccountEmail+"\n账户 ID："+settings.LocalAccountId+"\n\n退出这台同步器的登录？","咕咕账户",MessageBoxButtons.YesNo)==DialogResult.Yes)
    {
     await account.Logout();RenderAccount();
    }
    return;
   }
   using var cancel=new CancellationTokenSource();loginCancellation=cancel;
   login.Text="取消登录";
   login.Invalidate();
   tips.SetToolTip(login,"请在浏览器完成邮箱登录；点击可取消。");
   await account.Login(cancel.Token);
   ShowWindow();
  }
  catch(OperationCanceledException){}
  catch(Exception ex){MessageBox.Show("登录未完成："+ex.Message+"\n请检查网络连接后重试。",Text);}
  finally{loginCancellation=null;authorizing=false;RenderAccount();}
 }
 /// <summary>
 /// Runs as async void from the constructor and the timer. The search runs off the UI thread on a
 /// copy of the known folders. New folders are merged case-insensitively and ordered by
 /// Games.OrderFolders, and settings are saved and re-rendered only when the list really changed.
 /// </summary>
 async void DiscoverGameFolders()
 {
  if(discoveringFolders)return;
  discoveringFolders=true;lastFolderDiscovery=DateTime.UtcNow;
  try
  {
   // Takes a copy so the background search never touches the list that the UI thread may reassign.
   var known=settings.GameFolders.ToArray();
   var found=await Task.Run(()=>Games.Find(known).ToArray());
   if(IsDisposed)return;
   // For example, known ["C:\A"] and found ["c:\a","D:\B"] give added ["D:\B"], because the
   // comparison ignores case.
   var added=found.Except(settings.GameFolders,StringComparer.OrdinalIgnoreCase).ToList();
   var ordered=Games.OrderFolders(settings.GameFolders.Concat(added));
   if(ordered.SequenceEqual(settings.GameFolders))return;
   settings.GameFolders=ordered;
   await LocalStore.SaveAsync(settings);
   Render();
  }
  catch(Exception error) when(error is IOException or UnauthorizedAccessException)
  {
   if(!IsDisposed)folderInfo.Text="目录检测暂未完成，请手动选择 AddOns 目录。";
  }
  finally{discoveringFolders=false;}
 }
 /// <summary>
 /// The grid is read-only with single full-row selection. Its five columns have fill weights
 /// summing to 100, and sorting is off so the order Render gives is kept.
 /// </summary>
 void ConfigureRecords()
 {
  records.BackgroundColor=Theme.Panel;records.BorderStyle=BorderStyle.None;records.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;
  records.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None;records.ReadOnly=true;records.AllowUserToAddRows=false;records.AllowUserToDeleteRows=false;records.AllowUserToResizeRows=false;records.RowHeadersVisible=false;records.SelectionMode=DataGridViewSelectionMode.FullRowSelect;records.MultiSelect=false;
  records.EnableHeadersVisualStyles=false;records.ColumnHeadersDefaultCellStyle=new(){BackColor=Color.FromArgb(34,38,51),ForeColor=Theme.Muted,Font=Theme.Font(10,FontStyle.Bold),Padding=new(8),SelectionBackColor=Theme.Border};
  records.DefaultCellStyle=new(){BackColor=Theme.Panel,ForeColor=Theme.Text,Font=Theme.Font(10),Padding=new(8,4,8,4),SelectionBackColor=Color.FromArgb(48,43,68),SelectionForeColor=Theme.Text};
  records.GridColor=Theme.Border;records.RowTemplate.Height=50;records.ColumnHeadersHeight=46;records.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
  foreach(var(title,width)in new[]{("服务器 / 阵营",24f),("扫描时间",19f),("挂单条数",11f),("同步状态",13f),("说明",33f)})records.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=title,FillWeight=width,SortMode=DataGridViewColumnSortMode.NotSortable});
 }

 /// <summary>
 /// Marks the view dirty and queues at most one BeginInvoke. While the form is hidden or has no
 /// handle nothing is queued, and VisibleChanged replays the render later. Only the queued callback
 /// clears renderDirty.
 /// </summary>
 void RequestRender()
 {
  renderDirty=true;
  if(IsDisposed||!IsHandleCreated||!Visible||renderQueued)return;
  renderQueued=true;
  BeginInvoke(()=>
  {
   renderQueued=false;
   if(IsDisposed||!Visible)return;
   renderDirty=false;
   Render();
  });
 }

 void RenderReferencePrice()
 {
  var folder=folderSelect.SelectedItem as string;
  var data=engine.PriceData(folder);var market=engine.PriceMarket(folder);
  var display=engine.ReferenceDisplay(folder);
  priceDownload.Text=display.Text;
  // Amber when the engine flags a warning, green when there is price data for the current market,
  // muted otherwise.
  priceDownload.ForeColor=display.Warning?Color.FromArgb(236,187,113):data.HasData(market)?Theme.Green:Theme.Muted;
  tips.SetToolTip(priceDownload,(market==null?"":"当前市场："+market+"\n")+data.Details+"\n"+engine.PriceStatus);
 }
 void Render()
 {
  // Shortens raw engine text by testing substrings in order, so the first match wins, and keeps
  // the full text in the tooltip. For example, text containing both the "written" and the "not yet
  // updated" phrases shows the "not yet updated" label in amber.
  void DownloadStatus(Label label,string raw)
  {
   tips.SetToolTip(label,raw);
   label.Text=raw.Contains("版本未变")?"版本未变 · 本地数据保留":raw.Contains("更新待重试")?"待重试 · 保留上次数据":raw.Contains("等待更新该市场")?"扫描已确认 · 等待参考价":raw.Contains("其余后台准备")?"已更新部分 · 其余准备中":raw.Contains("暂未更新")?"暂未更新 · 保留上次数据":raw.Contains("个目录")?raw.Split('\n')[0]:
     raw.Contains("已确认载入")?"游戏已确认载入":raw.Contains("已写入")||raw.Contains("已同步")?"已写入，待游戏载入":raw.Contains("等待插件请求")?"尚未收到物品列表":"等待更新";
   label.ForeColor=raw.Contains("暂未更新")?Color.FromArgb(236,187,113):raw.Contains("已载入")||raw.Contains("已确认载入")||raw.Contains("已写入")||raw.Contains("已同步")?Theme.Green:Theme.Muted;
  }
  if(!preview)status.Text=engine.UploadState;
  DownloadStatus(historyDownload,engine.HistoryStatus);
  RenderReferencePrice();
  // Text set by CheckUpdate is kept while a check runs or after a new program version is found.
  if(!updating&&!programUpdateFound)updateButton.Text=engine.PluginUpdateAvailable?"插件可更新，点击安装":"检查更新";
  // Uses CompletedAt, or ProcessedAt when CompletedAt is unset. DefaultIfEmpty(0) keeps Max from
  // throwing on an empty list, and 0 means no time is known.
  var lastUploadAt=settings.Transfers.Where(t=>t.Status is "上传成功" or "已收录").Select(t=>t.CompletedAt>0?t.CompletedAt:t.ProcessedAt).DefaultIfEmpty(0).Max();
  string TimeText(long at)=>DateTimeOffset.FromUnixTimeSeconds(at).LocalDateTime.ToString("MM/dd HH:mm");
  // Successful records without any stored time get a separate message instead of a blank date.
  lastUpload.Text=lastUploadAt>0?"最近上传成功："+TimeText(lastUploadAt):settings.Transfers.Any(t=>t.Status is "上传成功" or "已收录")?"已有成功记录 · 早期记录未保存上传时间":"尚无上传记录";
  downloadDetail.Text=settings.LastHistoryAt>0?DisplayMarket(settings.LastHistoryScope)+"\n最近历史更新："+TimeText(settings.LastHistoryAt):
   settings.LastPricesAt>0?"最近参考价格更新："+TimeText(settings.LastPricesAt):"尚无下载成功记录";
  tips.SetToolTip(historyDownload,engine.HistoryStatus+"\n在游戏行情台选择物品并请求同步历史，保存插件数据后，同步器才能收到物品列表。");
  retry.Visible=settings.Transfers.Any(t=>t.Pending);
  var recent=settings.Transfers.Any(t=>t.Today||t.Pending);
  records.Visible=recent;emptyRecords.Visible=!recent;
  metrics.Text=$"{settings.Transfers.Count(t=>t.Pending)} 待上传     {settings.Transfers.Count(t=>t.Today&&t.Status is "上传成功" or "已收录")} 今日已收录     {settings.Transfers.Count(t=>t.Today&&t.Status=="已跳过")} 今日已跳过";
  // The folders are re-sorted on every render so the drop-down order stays stable.
  settings.GameFolders=Games.OrderFolders(settings.GameFolders);
  var preferred=Games.DefaultFolder(settings.GameFolders,settings.PreferredGameFolder);
  // The list is rebuilt only when the folders differ, picking the preferred folder's index, else
  // the first, else -1. Setting SelectedIndex raises SelectedIndexChanged, which rechecks the
  // folder.
  if(!folderSelect.Items.Cast<string>().SequenceEqual(settings.GameFolders))
  {folderSelect.Items.Clear();folderSelect.Items.AddRange(settings.GameFolders.Cast<object>().ToArray());folderSelect.SelectedIndex=preferred!=null && settings.GameFolders.Contains(preferred)?settings.GameFolders.IndexOf(preferred):settings.GameFolders.Count>0?0:-1;}
  RenderFolder();
  // If the plugin stops matching while the sync page is shown, the form drops back to setup.
  if(!pluginReady&&syncPage)ShowSetupPage();
  // Uses the same filter and order as the rows (pending first, then newest processed or scan
  // time), so equal signatures mean equal rows.
  var signature=JsonSerializer.Serialize(settings.Transfers.Where(t=>t.Today||t.Pending).OrderByDescending(t=>t.Pending).ThenByDescending(t=>t.ProcessedAt>0?t.ProcessedAt:t.Timestamp));
  if(signature==recordsSignature)return;
  recordsSignature=signature;records.Rows.Clear();
  foreach(var t in settings.Transfers.Where(t=>t.Today||t.Pending).OrderByDescending(t=>t.Pending).ThenByDescending(t=>t.ProcessedAt>0?t.ProcessedAt:t.Timestamp))
  {
   int row=records.Rows.Add(DisplayMarket(t.Market),DateTimeOffset.FromUnixTimeSeconds(t.Timestamp).LocalDateTime.ToString("yyyy/MM/dd HH:mm"),t.Count.ToString("N0"),t.Status,t.Detail);
   // Explains that the scan time is not where sync timing starts, and shows the first-discovery
   // time when one was recorded.
   records.Rows[row].Cells[1].ToolTipText="这是游戏扫描时间，不作为同步耗时起点。首次发现："+(t.DiscoveredAt<=0?"尚未记录":DateTimeOffset.FromUnixTimeSeconds(t.DiscoveredAt).LocalDateTime.ToString("yyyy/MM/dd HH:mm:ss"));
   records.Rows[row].Cells[3].Style.ForeColor=t.Status is "上传成功" or "已收录"?Theme.Green:t.Status=="需要处理"?Color.FromArgb(243,183,115):Theme.Accent;
  }
 }
 /// <summary>
 /// Translates market keys for display by plain text replacement: the test-server prefixes and
 /// faction suffixes become Chinese, and the region and test suffixes are dropped. For example,
 /// "X|Horde|us" becomes "X · 部落".
 /// </summary>
 static string DisplayMarket(string value)=>value.Replace("Classic Beta PvE","PvE 测试服").Replace("Classic Beta PvP","PvP 测试服").Replace("Classic Beta RP","RP 测试服")
  .Replace("|Horde"," · 部落").Replace("|Alliance"," · 联盟").Replace("|Neutral"," · 中立").Replace("|test","").Replace("|us","");
 /// <summary>
 /// Checks the selected folder's plugin and writes pluginReady, the install button, the proceed
 /// button and the hints. Unless forced, the same folder is rechecked at most every 30 seconds, so
 /// a timer tick 10 seconds after a check returns at once.
 /// </summary>
 void RenderFolder(bool force=false)
 {
  var selected=folderSelect.SelectedItem as string??"";
  if(!force&&selected==checkedFolder&&DateTime.UtcNow-folderCheckedAt<TimeSpan.FromSeconds(30))return;
  checkedFolder=selected;folderCheckedAt=DateTime.UtcNow;
  versions.Text="同步器 "+SoftwareUpdate.DisplayVersion+"  ·  插件 "+(selected.Length==0?"未检测":preview?Games.LatestPluginVersion:Games.PluginStatus(selected));
  // With no folder selected every setup action is disabled and pluginReady is cleared.
  if(folderSelect.SelectedItem is not string folder){folderMenu.Text="尚未选择 AddOns 目录  ▾";folderMenu.Invalidate();folderInfo.Text="没有找到游戏；请点击“选择 AddOns 目录”。";pluginInfo.Text="插件尚未检测";install.Enabled=false;pluginReady=false;proceed.Enabled=false;setupHint.Text="请选择 AddOns 目录，再安装插件。";return;}
  folderMenu.Text=Games.AddonDirectory(folder)+"  ▾";
  folderMenu.Invalidate();
  install.Enabled=true;
  if(preview)
  {
   folderInfo.Text="已找到扫描文件 · 游戏更新不会修改你的扫描记录";
   pluginInfo.Text="咕咕赚钱助手插件 · 已是最新版";pluginReady=true;proceed.Enabled=true;return;
  }
  try
  {
   folderInfo.Text=$"已检测 {Games.Files(folder).Count()} 个账号的扫描文件 · 读取 MELTATO 扫描，兼容旧版记录";
   // pluginReady comes only from PluginMatches. The install button is offered only when the plugin
   // does not match, and its text says install or update depending on whether any plugin is
   // present.
   pluginReady=Games.PluginMatches(folder);pluginInfo.Text="咕咕赚钱助手插件："+Games.PluginStatus(folder)+" · 最新版本 "+Games.LatestPluginVersion;install.Text=Games.PluginStatus(folder)=="未安装"?"安装咕咕赚钱助手插件":"更新咕咕赚钱助手插件";install.Enabled=!pluginReady;proceed.Enabled=pluginReady;setupHint.Text=pluginReady?Games.NewerInstalled(folder)?"已安装更高版本插件，将保留现有版本，可以进入同步界面。":"插件已就绪，可以进入同步界面。":"助手会直接安装插件，安装后在游戏中输入 /reload。";
   // A plugin newer than this assistant that still does not match turns the install button into an
   // assistant update, which InstallPlugin routes to CheckUpdate.
   if(!pluginReady&&Games.NewerInstalled(folder)){install.Text="更新助手";setupHint.Text="插件版本高于当前助手，请先更新助手；原有数据会保留。";}install.Invalidate();
  }
  catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
  {
   // Read errors leave the plugin unconfirmed, so the user cannot move on to syncing.
   folderInfo.Text="无法读取目录，请检查权限";pluginInfo.Text="插件未能检测";pluginReady=false;proceed.Enabled=false;
  }
 }
 void ChooseFolder()
 {
  // The picker opens in the current AddOns folder when it exists. The chosen AddOns path is turned
  // into its client folder, and errors from that or from SelectChosenFolder are shown in a message
  // box.
  using var picker=new FolderBrowserDialog{Description="选择游戏的 Interface\\AddOns 文件夹，助手会在其中安装 MELTATO。"};
  if(folderSelect.SelectedItem is string folder && Directory.Exists(Games.AddonDirectory(folder)))picker.SelectedPath=Games.AddonDirectory(folder);
  if(picker.ShowDialog(this)!=DialogResult.OK)return;
  try{SelectChosenFolder(Games.ClientFromAddons(picker.SelectedPath));}
  catch(Exception ex) when(ex is IOException or ArgumentException or UnauthorizedAccessException or InvalidDataException){MessageBox.Show(ex.Message,Text);}
 }
 internal string? SelectedGameFolder=>folderSelect.SelectedItem as string;
 /// <summary>
 /// Throws InvalidDataException for folders that are not the required client. An existing entry
 /// that differs only by case is reused with its stored spelling. Render runs before SelectedItem
 /// is set so the drop-down already holds the folder, and the plugin is then force-rechecked.
 /// </summary>
 internal void SelectChosenFolder(string path)
 {
  if(!Games.IsForeverFolder(path))throw new InvalidDataException("请选择 _forever_\\Interface\\AddOns 无限正式服目录。");
  var existing=settings.GameFolders.FirstOrDefault(p=>p.Equals(path,StringComparison.OrdinalIgnoreCase));
  if(existing==null){settings.GameFolders.Add(path);existing=path;}
  settings.PreferredGameFolder=existing;if(!preview)LocalStore.Save(settings);Render();folderSelect.SelectedItem=existing;RenderFolder(true);
 }
 async void InstallPlugin()
 {
  if(preview || folderSelect.SelectedItem is not string folder)return;
  // A newer but non-matching plugin needs an assistant update, so a manual update check runs
  // instead of an install.
  if(Games.NewerInstalled(folder)&&!Games.PluginMatches(folder)){_=CheckUpdate(true);return;}
  install.Enabled=false;
  try
  {
   setupHint.Text="正在联网检查并下载插件…";
   // Refreshes the plugin package from the network before installing; the install itself runs off
   // the UI thread.
   await PluginUpdates.Refresh(true);
   await Task.Run(()=>Games.Install(folder));
   if(IsDisposed)return;
   RenderFolder(true);
   // A forced recheck confirms the install; a plugin that still does not match is reported as a
   // failed check.
   if(!pluginReady)throw new InvalidDataException("插件文件校验未通过");
   ShowSyncPage();engine.Tick(false);
  }
  catch(InvalidDataException error)
  {
   RenderFolder(true);
   MessageBox.Show("插件检查未通过："+error.Message+"\n请先检查助手更新；无需删除扫描记录或游戏存档。",Text);
  }
  catch(Exception error) when(error is IOException or UnauthorizedAccessException or HttpRequestException or OperationCanceledException)
  {
   RenderFolder(true);
   MessageBox.Show("安装未完成："+error.Message,Text);
  }
 }
 void ShowSetupPage()
 {
  syncPage=false;
  // The setup page collapses the status and steps rows to 0, gives the game card 290 px and
  // shrinks the window.
  MinimumSize=new(1060,480);ClientSize=new(1120,490);syncState.Visible=false;syncSteps.Visible=false;syncRecords.Visible=false;gameCard.Visible=true;root.RowStyles[1].Height=0;root.RowStyles[2].Height=290;root.RowStyles[3].Height=0;
 }
 void ShowSyncPage()
 {
  if(!pluginReady)return;
  syncPage=true;
  // The sync page gives the status cards 294 px and collapses the game card and steps rows, so the
  // records row takes the remaining height.
  MinimumSize=new(1060,700);ClientSize=new(1120,740);gameCard.Visible=false;syncState.Visible=true;syncSteps.Visible=true;syncRecords.Visible=true;root.RowStyles[1].Height=294;root.RowStyles[2].Height=0;root.RowStyles[3].Height=0;
 }
 /// <summary>
 /// Forces the not-installed setup state for preview.
 /// </summary>
 internal void PreviewSetup(){pluginReady=false;pluginInfo.Text="咕咕赚钱助手插件：未安装";setupHint.Text="请先安装插件，完成后自动进入同步界面。";install.Text="安装咕咕赚钱助手插件";install.Enabled=true;proceed.Enabled=false;ShowSetupPage();}
 /// <summary>
 /// Automatic checks look up a release and open the dialog only when ShouldPrompt allows it; manual
 /// checks open the dialog directly. The dialog's callback forces an engine tick and a folder
 /// recheck, then returns the plugin status text.
 /// </summary>
 async Task CheckUpdate(bool manual)
 {
  if(preview||updating)return;updating=true;lastUpdateCheck=DateTime.UtcNow;
  try
  {
   if(!manual)
   {
    var latest=await SoftwareUpdate.CheckRelease();
    programUpdateFound=latest!=null;
    updateButton.Text=latest==null?engine.PluginUpdateAvailable?"插件可更新，点击安装":"检查更新":"发现新版，点击更新";
    updateButton.Invalidate();
    if(latest==null||!SoftwareUpdate.ShouldPrompt(settings,latest.version,manual))return;
   }
   await SoftwareUpdate.RunDialog(settings,async()=>
   {
    await engine.Tick(true);RenderFolder(true);
    return pluginInfo.Text;
   });
  }
  catch(Exception ex) when(ex is IOException or HttpRequestException or System.Text.Json.JsonException or InvalidDataException or OperationCanceledException or UnauthorizedAccessException)
  {
   // Backdates the last check so the 12-hour gap is reached in five minutes: now minus 12 hours
   // plus 5 minutes means the timer retries after about 5 minutes.
   lastUpdateCheck=DateTime.UtcNow-TimeSpan.FromHours(12)+TimeSpan.FromMinutes(5);
   updateButton.Text="更新未完成，点击重试";
   if(manual)MessageBox.Show("无法打开更新窗口："+ex.Message+"\n当前版本可继续使用，已保存扫描仍保留。",Text);
  }
  finally{updating=false;}
 }
 /// <summary>
 /// Opening in tray mode or preview does not take focus from other windows.
 /// </summary>
 protected override bool ShowWithoutActivation=>preview||Environment.GetCommandLineArgs().Contains("--tray");
 /// <summary>
 /// Show alone would leave a minimized window minimized, so the state is restored as well.
 /// </summary>
 internal void ShowWindow(){Show();WindowState=FormWindowState.Normal;if(!preview)Activate();}
 /// <summary>
 /// Disables the form, then stops the engine, stops storage maintenance and saves settings, in that
 /// order, before the real close. If any step throws, the form is re-enabled and stopping is
 /// cleared so the user can try to exit again.
 /// </summary>
 internal async void Exit()
 {
  if(preview){exiting=true;Close();return;}
  if(stopping)return;
  stopping=true;timer.Stop();Enabled=false;
  try
  {
   await engine.StopAsync();
   await StorageMaintenance.StopAsync();
   LocalStore.Save(settings);
   exiting=true;Enabled=true;Close();// Mono ignores a close request to a disabled form
  }
  catch(Exception ex)
  {
   stopping=false;Enabled=true;
   MessageBox.Show("退出未完成，扫描已保留："+ex.Message,Text);
  }
 }
 protected override void OnFormClosing(FormClosingEventArgs e)
 {
  // The user's close button only hides the window to the tray; a real close needs exiting, or a
  // close reason other than the user.
  if(!preview&&!exiting&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();return;}
  // Once the form really closes, a running login is cancelled and the timer, tray icon and engine
  // are shut down.
  loginCancellation?.Cancel();
  timer.Stop();tray.Visible=false;engine.Dispose();tray.Dispose();base.OnFormClosing(e);
 }
 void ShowRequiredUpdate(ClientUpdateRequirement requirement)
 {
  if(IsDisposed)return;
  // Only one required-update dialog exists at a time; a repeated request just brings it forward.
  var open=requiredUpdateDialog;if(open!=null&&!open.IsDisposed){open.Activate();return;}
  if(!Visible)ShowWindow();
  // The timer is paused while the modal dialog is open, and it restarts afterwards unless the app
  // is exiting or stopping.
  timer.Stop();
  using var dialog=new RequiredUpdateDialog(requirement);requiredUpdateDialog=dialog;
  dialog.UpdateRequested+=async()=>await ApplyRequiredUpdate(requirement,dialog);
  dialog.ExitRequested+=()=>{dialog.CloseForExit();Exit();};
  dialog.ShowDialog(this);requiredUpdateDialog=null;if(!exiting&&!stopping&&!IsDisposed)timer.Start();
 }
 /// <summary>
 /// Checks the assistant first: if it is below the server minimum, the new release is downloaded,
 /// its installer is launched and the app exits. Otherwise the plugin is checked, and a local
 /// version that cannot be parsed counts as too old. For example, a required 2.1.0 against a local
 /// 2.0.5 takes the assistant path.
 /// </summary>
 async Task ApplyRequiredUpdate(ClientUpdateRequirement requirement,RequiredUpdateDialog dialog)
 {
  dialog.SetProgress("正在检查并下载更新…");
  try
  {
   Version? requiredSync=null;
   if(requirement.MinimumAssistantVersion is {} syncText && Version.TryParse(syncText,out requiredSync) && Version.Parse(SoftwareUpdate.VersionNumber)<requiredSync)
   {
    var release=await SoftwareUpdate.CheckRelease();
    // The newest published release must itself meet the minimum, or the dialog reports failure
    // instead of installing something still too old.
    if(release==null || Version.Parse(release.version)<requiredSync)throw new InvalidDataException("官网尚无满足服务器要求的同步器版本，请稍后重试或退出");
    var file=await SoftwareUpdate.Prepare(release,text=>dialog.SetProgress(text));
    if(file==null)throw new IOException("更新包未准备完成");
    dialog.CloseForExit();SoftwareUpdate.Launch(file);Exit();return;
   }
   Version? requiredAddon=null;
   if(requirement.MinimumAddonVersion is {} addonText && Version.TryParse(addonText,out requiredAddon) && (!Version.TryParse(PluginUpdates.Version,out var localAddon) || localAddon<requiredAddon))
   {
    await PluginUpdates.Refresh(true);
    if(!Version.TryParse(PluginUpdates.Version,out var latestAddon) || latestAddon<requiredAddon)throw new InvalidDataException("官网尚无满足服务器要求的插件版本，请稍后重试或退出");
    var folder=TargetGameFolder();if(folder==null)throw new InvalidDataException("请先选择游戏 AddOns 目录");
    await Task.Run(()=>Games.Install(folder));RenderFolder(true);
   }
   // The engine is told the requirement is met only after every needed update has succeeded.
   engine.CompleteRequiredUpdate();dialog.CompleteAndClose();engine.Tick(false);
  }
  catch(Exception error) when(error is IOException or HttpRequestException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
  {
   dialog.SetFailure("更新未完成："+error.Message+"\n本地扫描已保留，可重试或退出。");
  }
 }
 /// <summary>
 /// Uses the selected folder, or else the first stored folder that Games.IsClient accepts.
 /// </summary>
 string? TargetGameFolder()=>folderSelect.SelectedItem as string??settings.GameFolders.FirstOrDefault(Games.IsClient);
 /// <summary>
 /// Only the folder menu and tooltips are released here; the tray icon and engine are released in
 /// OnFormClosing.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){gameFolderMenu.Dispose();tips.Dispose();}base.Dispose(disposing);}
}
