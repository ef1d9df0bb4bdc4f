/*
 * Builds the main canvas window: it parses a XAML string into the window content, then looks up
 * named controls and wires editor fields, lists, the canvas surface, buttons, timers and the tray
 * icon. Editor fields write straight into the selected node dictionary and call MarkDirty, and a
 * 600 ms save timer later sends nodes, edges and board to Client.Save. The shared updating flag
 * makes field handlers ignore programmatic changes, and accountId, loginAccountsToHide and
 * openingAccounts decide how account switching behaves. Buttons are bound by name through On for
 * synchronous handlers and Async for awaited ones. Closing either hides the window to the tray or,
 * after the tray exit command sets closing, shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using NForms = System.Windows.Forms;

namespace WelveBex
{
    public partial class Workspace : Window
    {
        public Workspace(Api client, string username)
        {
            WindowFrame.Apply(this);
            // The stored account choice is read before any UI exists; every later switch that goes
            // through Client.SwitchAccount writes it back with WriteAccountChoice.
            Client = client;accountId=ReadAccountChoice();
            Title = "无限画布 · 原生桌面版";
            Icon = BitmapFrame.Create(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native", "app.ico")));Width = 1500;
            Height = 960;
            MinWidth = 1100;
            MinHeight = 740;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 12;
            // Each Find lookup below runs after this assignment, so the parsed XAML has to contain
            // every control name that is looked up.
            Content = XamlReader.Parse(Ui);
            Loaded += OnLoaded;
            // Escape leaves box-select mode whatever has focus and resets the dock button to its
            // idle dark grey. Delete and Ctrl+Z act only when focus is outside text and password
            // boxes, so those keys still edit text there; Handled stops the key going any further.
            PreviewKeyDown += (sender, args) => {if(args.Key==Key.Escape){Surface.BoxSelectMode=false;Find<Button>("DockSelect").Background=new SolidColorBrush(Color.FromRgb(48,48,48));Surface.Cursor=Cursors.Arrow;}if(args.Key==Key.Delete&&!(Keyboard.FocusedElement is TextBox)&&!(Keyboard.FocusedElement is PasswordBox)){DeleteSelected();args.Handled=true;}else if(args.Key==Key.Z&&(Keyboard.Modifiers&ModifierKeys.Control)!=0&&!(Keyboard.FocusedElement is TextBox)&&!(Keyboard.FocusedElement is PasswordBox)){Undo();args.Handled=true;}};
            projects = Find<ComboBox>("Projects");
            accounts = Find<ListBox>("Accounts");
            model = Find<ComboBox>("Model");
            modes = Find<ComboBox>("Modes");
            prompt = Find<TextBox>("Prompt");SetupMentionPicker();
            name = Find<TextBox>("Name");
            duration = Find<TextBox>("Duration");
            resources = Find<ListBox>("Resources");ConfigureMaterialScroll();
            // The panel drop imports external files and shows any error. The window-level preview
            // drag handlers accept only an in-app material dictionary while the list shows
            // searchResults, then close the panel and place the material at the canvas point under
            // the cursor. A drag starts only after the pointer moves 5 px or more on either axis
            // from the press; libraryDrag is cleared first so one gesture starts one drag. A
            // double-click places the selected material with no position, unless a text or combo
            // box has focus.
            Border materialPanel=Find<Border>("MaterialPanel");materialPanel.AllowDrop=true;materialPanel.Drop+=async delegate(object sender,DragEventArgs args){try{await ImportMaterials(args.Data);}catch(Exception ex){ShowError(ex.Message);}};PreviewDragOver+=delegate(object sender,DragEventArgs args){if(resources.ItemsSource==searchResults&&args.Data.GetDataPresent(typeof(Dictionary<string,object>))){args.Effects=DragDropEffects.Move;args.Handled=true;}};PreviewDrop+=delegate(object sender,DragEventArgs args){object raw=args.Data.GetDataPresent(typeof(Dictionary<string,object>))?args.Data.GetData(typeof(Dictionary<string,object>)):null;Dictionary<string,object> material=Data.D(raw);if(material.Count==0||resources.ItemsSource!=searchResults)return;Point point=args.GetPosition(materialPanel);ToggleMaterials(false);PlaceMaterial(material,CanvasPointAt(point.X,point.Y));args.Handled=true;};Point libraryPress=new Point();ListBoxItem libraryDrag=null;resources.PreviewMouseLeftButtonDown+=delegate(object sender,MouseButtonEventArgs args){libraryPress=args.GetPosition(resources);libraryDrag=IsMaterialDragSurface(args.OriginalSource as DependencyObject)?ItemsControl.ContainerFromElement(resources,(DependencyObject)args.OriginalSource) as ListBoxItem:null;};resources.PreviewMouseLeftButtonUp+=delegate{libraryDrag=null;};resources.PreviewMouseMove+=delegate(object sender,MouseEventArgs args){if(libraryDrag==null||args.LeftButton!=MouseButtonState.Pressed||!(libraryDrag.Tag is Dictionary<string,object>))return;Vector offset=args.GetPosition(resources)-libraryPress;if(Math.Abs(offset.X)<5&&Math.Abs(offset.Y)<5)return;ListBoxItem item=libraryDrag;libraryDrag=null;DataObject data=new DataObject(typeof(Dictionary<string,object>),item.Tag);DragDrop.DoDragDrop(resources,data,DragDropEffects.Move);};resources.MouseDoubleClick+=(sender,args)=>{if(Keyboard.FocusedElement is TextBox||Keyboard.FocusedElement is ComboBox)return;if(resources.SelectedItem!=null)PlaceMaterial(Data.D(((ListBoxItem)resources.SelectedItem).Tag),null);};
            tasks = Find<ListBox>("Tasks");
            referenceList = Find<ListBox>("References");
            heading = Find<TextBlock>("Heading");
            status = Find<TextBlock>("Status");
            feedback = Find<TextBlock>("Feedback");
            progress = Find<ProgressBar>("Progress");
            player = Find<MediaElement>("Player");
            user = Find<TextBlock>("User");
            user.Text = username;
            Find<Button>("Profile").ToolTip = username;
            // Every resize of these two panels clears Clip and OpacityMask, so a clip or mask set
            // on them does not survive a size change.
            foreach (string sectionName in new string[] { "MaterialPanel", "InspectorPanel" })
            {
                Border rounded = Find<Border>(sectionName);
                rounded.SizeChanged += delegate
                {
                    rounded.Clip = null;
                    rounded.OpacityMask = null;
                };
            }
            Surface = new CanvasView(this);
            // The surface goes in at index 0 so it draws beneath the other host children. The
            // inspector is taken out of its layout parent and put in an overlay Canvas added last,
            // so it floats above the surface and is placed again whenever the host resizes.
            Find<Grid>("CanvasHost").Children.Insert(0, Surface);Border inspector=Find<Border>("InspectorPanel");((Panel)inspector.Parent).Children.Remove(inspector);Grid.SetColumn(inspector,0);Canvas editorOverlay=new Canvas{Name="EditorOverlay"};editorOverlay.Children.Add(inspector);Find<Grid>("CanvasHost").Children.Add(editorOverlay);Find<Grid>("CanvasHost").SizeChanged+=(sender,args)=>PositionFloatingEditor();SetupFloatingEditorDrag();Find<Button>("ReopenMaterials").Visibility=Visibility.Collapsed;
            saveTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(600)};
            // Each tick stops the timer and saves only when dirty is set. On success it clears
            // dirty and saving. On failure it sets the interval to 2 s and starts again, so the
            // save is retried until one succeeds.
            saveTimer.Tick+=async (s,e)=>{saveTimer.Stop();if(!dirty)return;saving=true;try{await Client.Save((string)Board["id"],Nodes,Edges,Board);dirty=false;saving=false;SetStatus("已保存","#8ee3a3");}catch(Exception){saveTimer.Interval=TimeSpan.FromSeconds(2);saveTimer.Start();}};
            // Each editor handler below returns while updating is set or nothing is selected, so
            // filling the fields from a node does not write back or mark it dirty. The mention
            // picker refresh is queued with BeginInvoke, so it runs after this TextChanged has
            // finished.
            prompt.TextChanged += (s, e) => { if (updating || Selected == null) return; Selected["prompt"] = prompt.Text; MarkDirty(); Dispatcher.BeginInvoke(new Action(() => UpdateMentionPicker()), new object[0]); };
            name.TextChanged += (s, e) => { if (updating || Selected == null) return; Selected["refName"] = name.Text; Surface.InvalidateVisual(); MarkDirty(); };
            // Index 0, 1 and 2 map to creation, chat and video. imagesToVideo is set to true only
            // when the key is missing, so an existing false stays.
            ComboBox entryMode = Find<ComboBox>("EntryMode");entryMode.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e) { if (updating || Selected == null) return; if (!Data.Keys(Selected).Contains("imagesToVideo")) Selected["imagesToVideo"] = true; Selected["entryMode"] = new[] { "creation", "chat", "video" }[entryMode.SelectedIndex]; ShowVideoCapability(); MarkDirty(); };
            ComboBox ratio = Find<ComboBox>("AspectRatio");foreach(string item in new string[]{"16:9","9:16","1:1","4:3","3:4","21:9"})ratio.Items.Add(item);ratio.SelectionChanged+=delegate(object sender,SelectionChangedEventArgs e){if(updating||Selected==null)return;Selected["aspectRatio"]=Data.S(ratio.SelectedItem);MarkDirty();};
            duration.TextChanged += (s, e) => { if (updating || Selected == null) return; Selected["duration"]=duration.Text; MarkDirty(); };
            // The chosen model goes to a different key by node type: image nodes store it in
            // imageModel and all others in model.
            model.SelectionChanged += (s, e) => { if (updating || Selected == null) return; Selected[Data.Text(Selected,"type","")=="image"?"imageModel":"model"] = Data.S(model.SelectedItem);MarkDirty(); };
            // The second mode entry stores mention; any other index, including no selection,
            // stores sort.
            modes.SelectionChanged += (s, e) => { if (updating || Selected == null) return; Selected["referenceMode"] = modes.SelectedIndex==1?"mention":"sort"; MarkDirty(); };
            // The current board is saved before the newly selected project is loaded, so unsaved
            // edits are not lost in the switch.
            projects.SelectionChanged += async (s, e) => { if (updating || projects.SelectedItem == null) return; await Save(); await LoadState(true); };
            // If an account is already active and is not waiting for its login window to be
            // hidden, only the local accountId changes: no Client.SwitchAccount call and no stored
            // choice, and queued work stays. Otherwise the switch is made with updating set, so
            // selection events it triggers are ignored. On failure accountId stays as it was; on
            // success the choice is stored. Materials reload only when the list shows library or
            // search results.
            accounts.SelectionChanged += async (s, e) => { if (updating || accounts.SelectedItem == null) return; string newAccount=Data.Text(ListItemData(accounts.SelectedItem),"id",""); if(!string.IsNullOrEmpty(accountId)&&!loginAccountsToHide.Contains(accountId)){accountId=newAccount;SetStatus("已切换账号，忙碌队列已保留","#8ee3a3");UpdateButtons();if(resources.ItemsSource==library||resources.ItemsSource==searchResults)await LoadMaterials();RefreshLists();return;}updating=true;try{await Client.SwitchAccount(newAccount);}catch(Exception ex){SetStatus("切换失败："+ex.Message,"Red");return;}finally{updating=false;}accountId = newAccount; WriteAccountChoice(accountId); SetStatus("账号已切换","#8ee3a3"); UpdateButtons(); if (resources.ItemsSource == library || resources.ItemsSource == searchResults) { await LoadMaterials(); RefreshLists(); } };
            // The walk up from the click source stops at the list. Any ButtonBase on the way means
            // a button inside the row was clicked, so no navigation happens. UpdateLayout runs
            // before panning so the canvas has its size. The node is then panned to screen point
            // (100, 70): for x = 500 at zoom 0.5, PanX = 100 − 250 = −150.
            tasks.PreviewMouseLeftButtonUp+=delegate(object sender,MouseButtonEventArgs e){DependencyObject source=e.OriginalSource as DependencyObject;while(source!=null&&!object.ReferenceEquals(source,tasks)){if(source is ButtonBase)return;source=source is Visual?(DependencyObject)VisualTreeHelper.GetParent(source):LogicalTreeHelper.GetParent(source);}if(tasks.SelectedItem==null)return;Dictionary<string,object> job=Data.D(((ListBoxItem)tasks.SelectedItem).Tag);if(job.Count==0)return;HeaderSection("canvas");UpdateLayout();Dictionary<string,object> target=Nodes.FirstOrDefault(delegate(Dictionary<string,object> node){return Data.Text(node,"id")==Data.Text(job,"nodeId");});Select(target);if(target!=null){Surface.PanX=100-Data.Num(target,"x",0)*Surface.Zoom;Surface.PanY=70-Data.Num(target,"y",0)*Surface.Zoom;Surface.InvalidateVisual();}};
            // After the board is created, the project list is reloaded and the entry whose Tag
            // equals the new id is selected before the state is loaded.
            Async("NewBoard", async () =>
            {
                Dictionary<string, object> created = await Client.CreateBoard();
                await LoadProjects();
                foreach (ComboBoxItem item in projects.Items)
                {
                    if (Data.S(item.Tag) == Data.Text(created, "id")) projects.SelectedItem = item;
                }
                await LoadState(true);
            });
            Async("RenameBoard", RenameBoard);
            // Sync refreshes the board on the server, then account pages, board state, task
            // progress with its flag set, materials and finally the local lists, in that order.
            Async("Sync", async () => { await Client.Sync(Data.Text(Board,"id"));await Client.RefreshAccountPages();await LoadState(true); await RefreshTaskProgress(true);await LoadMaterials();RefreshLists(); });
            Find<Button>("CheckUpdate").Content="v62 · 检查更新";Async("CheckUpdate",async()=>{Dictionary<string,object> update=await Client.CheckAppUpdate();if(!Data.B(update,"available")){MessageBox.Show(this,"已是最新版本 v"+Data.Text(update,"version","62")+"。","无限画布",MessageBoxButton.OK,MessageBoxImage.Information);return;}if(MessageBox.Show(this,"发现新版本 v"+Data.Text(update,"version")+"，是否下载并重启更新？",Data.Text(update,"notes","无限画布新版"),MessageBoxButton.OKCancel,MessageBoxImage.Information)!=MessageBoxResult.OK)return;string updatesFolder=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data","updates"));Directory.CreateDirectory(updatesFolder);string download=Path.GetFullPath(Path.Combine(updatesFolder,Data.Text(update,"asset")));if(!download.StartsWith(updatesFolder.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("更新文件校验失败");if(!System.IO.File.Exists(download))using(WebClient web=new WebClient())web.DownloadFile(Data.Text(update,"url"),download);if(new FileInfo(download).Length!=Data.Num(update,"size",-1)||Hash(download)!=Data.Text(update,"sha256")){System.IO.File.Delete(download);throw new Exception("更新文件校验失败");}Client.InstallDownloadedUpdate(download);Application.Current?.Shutdown();});
            // DockUpload raises a click on the Upload button, so both run one handler. Filter
            // buttons set resourceFilter to a category string before refreshing the lists. After
            // an upload, searchResults is pointed at library and the uploaded item is selected by
            // matching its id.
            On("NavWorkspace", () => HeaderSection("canvas")); On("NavProjects", () => HeaderSection("projects")); On("NavAccounts", () => HeaderSection("accounts")); On("NavHistory", () => HeaderSection("history")); On("Profile", ProfileMenu);HeaderSection("canvas");On("ReopenMaterials",()=>ToggleMaterials(!materialsVisible));On("DockSelect",ToggleBoxSelect);On("DockUpload",()=>Find<Button>("Upload").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));On("DockVideo",()=>AddNode("video"));On("DockText",()=>AddNode("text"));On("DockGenerateImage",()=>AddNode("image"));On("NavMaterials",()=>ToggleMaterials(!materialsVisible));On("CloseMaterials",()=>ToggleMaterials(false));On("NavVideo",()=>AddNode("video")); On("NavText", () => AddNode("text")); On("NavTasks", () => Find<ListBox>("Tasks").Focus()); On("FilterProps", () => { resourceFilter = "道具"; RefreshLists(); }); On("FilterAll", () => { resourceFilter = "全部"; RefreshLists(); }); On("FilterPeople", () => { resourceFilter = "人物"; RefreshLists(); }); On("FilterScenes", () => { resourceFilter = "场景"; RefreshLists(); }); Find<TextBox>("ResourceSearch").TextChanged += (sender, args) => RefreshLists();On("AddVideo", () => AddNode("video")); On("AddText", () => AddNode("text")); On("AddImage", () => AddNode("image"));Async("Upload", async () => { Microsoft.Win32.OpenFileDialog file = new Microsoft.Win32.OpenFileDialog { Filter = "媒体文件|*.jpg;*.jpeg;*.png;*.webp;*.gif;*.bmp;*.mp4;*.mov;*.m4v;*.webm;*.mpeg;*.mpg;*.3gp"}; if (file.ShowDialog(this) != true) return; string kind = Api.PathKind(file.FileName); SetStatus(kind == "image" ? "上传图片…" : (kind == "video" ? "上传视频…" : "上传素材…")); UpdateButtons(); Dictionary<string,object> material = await Client.Upload(Data.Text(Board,"id"), file.FileName); await LoadMaterials(); searchResults = library; resources.ContextMenu=null; resources.SelectedItem = resources.Items.Cast<ListBoxItem>().FirstOrDefault(delegate(ListBoxItem item){ return Data.Text(item.Tag, "id") == Data.Text(material, "id"); }); SetStatus("上传完成", "#8ee3a3"); await RefreshAssetInspector(); });
            Async("AddAccount", async () => { await Client.AddAccount(); await LoadAccounts(); await RefreshTaskProgress(true); await LoadMaterials(); });
            // An account that is already the current page or the active account is only brought to
            // the front. Otherwise its id is tracked in openingAccounts and, once confirmed, added
            // to loginAccountsToHide; that makes a later list selection of another account take
            // the full SwitchAccount path. Cancelling or a failed open removes the id from the
            // sets it was added to.
            Async("OpenAccount",async()=>{Dictionary<string,object> account=ListItemData(accounts.SelectedItem);string id=Data.Text(account,"id");if(string.IsNullOrEmpty(id)){SetStatus("请先选择账号","#e5a13a");return;}if(Data.B(account,"currentPage")||string.Equals(accountId,id,StringComparison.Ordinal)){BringLoginToFront(id);SetStatus("已打开登录或风控页","#8ee3a3");return;}openingAccounts.Add(id);BringLoginToFront(id);if(MessageBox.Show(this,"将打开会话页并开始刷新状态。请在标题'"+Data.Text(account,"title","豆包")+"'中登录；检测到登录页后会弹在画布上，连续扫码成功再移回后台。","智能打开豆包",MessageBoxButton.OKCancel,MessageBoxImage.Information)!=MessageBoxResult.OK){openingAccounts.Remove(id);loginAccountsToHide.Remove(id);RefreshAccountWindowVisibility();SetStatus("已取消打开豆包","#e5a13a");UpdateButtons();return;}SetStatus("打开豆包：标题为"+Data.Text(account,"title","豆包")+"；登录后自动移回后台","#e5a13a");loginAccountsToHide.Add(id);updating=true;try{await Client.SwitchAccount(id);}finally{updating=false;}accountId=id;WriteAccountChoice(accountId);UpdateButtons();try{await Client.OpenAccount(id);}catch(Exception ex){loginAccountsToHide.Remove(id);RefreshAccountWindowVisibility();SetStatus("打开失败："+ex.Message,"#d9534f");MessageBox.Show(this,ex.Message,"打开豆包失败",MessageBoxButton.OK,MessageBoxImage.Warning);return;}await LoadAccounts();await RefreshTaskProgress(true);await LoadMaterials();RefreshLists();SetStatus("已发送开启命令；正在等待登录或风控页","#8ee3a3");});
            // Both tracking sets drop the id before the window is hidden, so the account no longer
            // counts as waiting for a login.
            Async("HideAccount", async()=>{Dictionary<string,object> account=ListItemData(accounts.SelectedItem);string id=Data.Text(account,"id");if(string.IsNullOrEmpty(id)){SetStatus("请先选择账号","#e5a13a");return;}loginAccountsToHide.Remove(id);openingAccounts.Remove(id);await Client.HideAccount(id,true);await LoadAccounts();await RefreshTaskProgress(true);await LoadMaterials();RefreshLists();SetStatus("登录窗口已隐藏","#8ee3a3");});
            // Removal needs both a selected row and confirmation. It clears the active account and
            // the stored choice.
            Async("DeleteAccount", async () => { Dictionary<string,object> account = ListItemData(accounts.SelectedItem); if (accounts.SelectedIndex < 0 || MessageBox.Show(this, "确定移除该账号连接吗？凭据会保留在本地特殊文件夹。", "无限画布", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return; await Client.RemoveAccount(Data.Text(account, "id")); accountId = ""; WriteAccountChoice(""); await LoadAccounts(); await RefreshTaskProgress(true); await LoadMaterials(); });
            // Zoom steps by a factor of 1.2 within 0.2 to 2.5: from 2.4, ZoomIn gives 2.88, which
            // is clamped to 2.5. Each change is saved with SaveView.
            On("Fit", () => Fit()); On("ZoomIn", () => { Surface.Zoom = Math.Min(2.5, Surface.Zoom * 1.2); Surface.InvalidateVisual(); SaveView(); }); On("ZoomOut", () => { Surface.Zoom = Math.Max(0.2, Surface.Zoom / 1.2); Surface.InvalidateVisual(); SaveView(); });
            // The serialize and deserialize round trip gives a copy whose nested values are
            // separate from the original's. PushUndo runs before the change. The copy gets a new
            // Guid and is moved 60 units right and down. Edges are not copied.
            On("CopyNode", () => { if (Selected == null) return; PushUndo(); Dictionary<string,object> copy=Data.D(Data.Json.DeserializeObject(Data.Json.Serialize(Selected))); copy["id"]=Guid.NewGuid().ToString(); copy["x"]=Data.Num(copy,"x",0)+60; copy["y"]=Data.Num(copy,"y",0)+60; Nodes.Add(copy); MarkDirty(); RefreshLists(); Select(copy); });
            // Disconnect removes only edges that run from the selected reference to the selected
            // node, after saving an undo step.
            On("DeleteNode", DeleteSelected); On("QuickDelete", DeleteSelected); On("Mention", Mention); On("Disconnect", delegate { Dictionary<string, object> reference = RefSelection(); if (reference == null || Selected == null) return; PushUndo(); Edges.RemoveAll(delegate(Dictionary<string, object> edge) { return Data.Text(edge, "to") == Data.Text(Selected, "id") && Data.Text(edge, "from") == Data.Text(reference, "id"); }); MarkDirty(); RefreshReferences(); Surface.InvalidateVisual(); });
            On("RefLeft", () => MoveReference(-1)); On("RefRight", () => MoveReference(1));
            // Generate and ResubmitTask share one handler. The task actions read the id from job
            // and then refresh progress with its flag set.
            Async("Generate", Generate); Async("ResubmitTask", Generate); Async("RefreshTask", async () => { SetStatus("正在读取"); await RefreshTaskProgress(true); }); Async("CancelTask", async () => { await Client.CancelTask(Data.Text(job,"id")); await RefreshTaskProgress(true); }); Async("RestoreTask", async () => { await Client.RestoreTask(Data.Text(job,"id")); await RefreshTaskProgress(true); }); Async("ResumeTask", async () => { await Client.ResumeTask(Data.Text(job,"id"),"uploaded_crop_pop"); await RefreshTaskProgress(true); }); Async("ResolveTask", async () => { await Client.ResolveTask(Data.Text(job,"id")); await RefreshTaskProgress(true); });
            // ImportBoard and ExportBoard build the file actions menu and click its first or
            // second item, so they run the same code as that menu.
            Async("Download", Download); Async("Play", Play);On("ImportBoard",()=>{ContextMenu actions=BuildFileActions();((MenuItem)actions.Items[0]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));});On("ExportBoard",()=>{ContextMenu actions=BuildFileActions();((MenuItem)actions.Items[1]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));});On("Files", Files);
            // Each menu entry calls ButtonCommand with the button name, so it runs the same
            // handler as the named button.
            On("MoreActions", () => { ContextMenu more = new ContextMenu(); foreach (string[] item in new string[][]{new string[]{"新建画布", "NewBoard"}, new string[]{"重命名画布", "RenameBoard"}, new string[]{"刷新状态", "Sync"}, new string[]{"打开豆包 / 登录", "OpenAccount"}, new string[]{"隐藏豆包窗口", "HideAccount"}, new string[]{"移除豆包账号", "DeleteAccount"}, new string[]{"退出平台账号", "Logout"}}) { MenuItem entry = new MenuItem { Header = item[0] }; entry.Click+=delegate{ButtonCommand(item[1]);}; more.Items.Add(entry); } more.PlacementTarget = Find<Button>("MoreActions"); more.IsOpen = true; });
            Async("Logout", async () => { if(MessageBox.Show(this,"确定退出并返回登录页吗？",Data.Text(Board,"name"),MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)return; await Logout(); });
            // Tick runs every 8 s. A second Loaded handler waits 800 ms before loading materials,
            // separate from OnLoaded.
            poll=new DispatcherTimer{Interval=TimeSpan.FromSeconds(8)};poll.Tick+=Tick;poll.Start();Loaded+=async (s,e)=>{await Task.Delay(800);await LoadMaterials();};
            // While closing is unset and the tray option is checked, closing is cancelled and the
            // window is hidden to the tray. OnClosing is added after this handler, so it runs
            // later and sees Cancel already set.
            Closing+=delegate(object sender,System.ComponentModel.CancelEventArgs e){if(closing||!CloseToTrayCheck.IsChecked.GetValueOrDefault())return;e.Cancel=true;Hide();tray.Visible=true;tray.ShowBalloonTip(2600,"无限画布","正在托盘运行，可双击或右键打开",NForms.ToolTipIcon.Info);};Closing+=OnClosing;
            // Double-clicking the tray icon shows and restores the window through the Dispatcher.
            tray=new NForms.NotifyIcon{Icon=new System.Drawing.Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"native","app.ico")),Text="无限画布",Visible=false};tray.DoubleClick+=delegate{Dispatcher.Invoke(new Action(delegate{Show();WindowState=WindowState.Normal;Activate();}));};
            NForms.ContextMenuStrip menu=new NForms.ContextMenuStrip{Renderer=new NForms.ToolStripProfessionalRenderer(new TrayPalette()){RoundedEdges=false},ShowImageMargin=false,BackColor=System.Drawing.Color.FromArgb(19,31,53),ForeColor=System.Drawing.Color.FromArgb(218,233,242),Font=new System.Drawing.Font("Microsoft YaHei UI",10),Padding=new NForms.Padding(9)};
            menu.Items.Add("打开无限画布",null,delegate{Dispatcher.Invoke(new Action(delegate{Show();Activate();}));});
            // Exit sets closing first, so the tray Closing handler lets the window close. Polling
            // stops, the client closes and window state is flushed before native termination with
            // 500 and the application shutdown. A console window, if one exists, is sent WM_CLOSE.
            menu.Items.Add("退出软件",null,delegate{Dispatcher.Invoke(new Func<Task>(async delegate{closing=true;poll.Stop();tray.Visible=false;Client.Close();await WindowSaved.Flush();Native.Desktop.ArmHardExit();IntPtr console=NativeMethods.GetConsoleWindow();if(console!=IntPtr.Zero)NativeMethods.PostMessage(console,NativeMethods.WmClose,IntPtr.Zero,IntPtr.Zero);Native.Desktop.Terminate(500);Application.Current.Shutdown();}));});
            // Every tray item gets the same padding and text colour; the last item, exit, is then
            // given its own colour.
            foreach(NForms.ToolStripItem item in menu.Items){item.Padding=new NForms.Padding(20,12,28,12);item.ForeColor=System.Drawing.Color.FromArgb(218,233,242);}menu.Items[menu.Items.Count-1].ForeColor=System.Drawing.Color.FromArgb(226,183,195);tray.ContextMenuStrip=menu;
        }
    }
}
