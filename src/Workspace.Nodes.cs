/*
 * Handles node-level editing on a canvas board. This covers the @ picker that inserts reference
 * image tags into the prompt, connecting and disconnecting edges, adding nodes, and saving the
 * view and an exit backup. It also matches jobs in the shared State to nodes, turns job and
 * account statuses into UI text and button visibility, and runs job actions, playback and
 * download. Edge and node edits call PushUndo before changing Nodes or Edges and MarkDirty
 * afterwards. Job lookups read State["jobs"], and the node index behind TaskFor is rebuilt only
 * when that object is replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelveBex{public partial class Workspace:Window{
/// 仅在 @ 提及模式且提示词有焦点时，按 @ 后输入的文字列出可插入的参考图标签。
public void UpdateMentionPicker(){if(insertingMention||updating||Selected==null||Data.Text(Selected,"referenceMode","")!="mention"||!prompt.IsKeyboardFocusWithin){if(mentionPopup!=null)mentionPopup.IsOpen=false;return;}int c=prompt.CaretIndex;string before=prompt.Text.Substring(0,Math.Min(c,prompt.Text.Length));int at=before.LastIndexOf('@');if(at<0){mentionPopup.IsOpen=false;return;}string query=before.Substring(at+1);if(query.Length>40||query.IndexOfAny(new[]{' ','\r','\n','，','。'})>=0){mentionPopup.IsOpen=false;return;}mentionStart=at;mentionOptions.Items.Clear();var refs=References();var slots=Data.D(Data.Get(Selected,"referenceSlots",null));foreach(var r in refs){string tag="图片"+Data.S(Data.Get(slots,Data.Text(r,"id",""),null));string name=Data.Text(r,"refName","参考图");if(query!=""&&(tag+name).IndexOf(query,StringComparison.OrdinalIgnoreCase)<0)continue;var item=new StackPanel{Orientation=Orientation.Horizontal};if(Surface.Pictures.TryGetValue(Data.Text(r,"image",""),out BitmapSource pic))item.Children.Add(new Image{Source=pic,Width=42,Height=42,Stretch=Stretch.Uniform,Margin=new Thickness(0,0,10,0)});item.Children.Add(new TextBlock{Text=tag+" · "+name,Foreground=Brushes.White,VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis,MaxWidth=205});mentionOptions.Items.Add(new ListBoxItem{Content=item,Tag=tag,Padding=new Thickness(7)});}
// The popup opens only when at least one tag matched, and the first item is preselected so
// AcceptMention has a ListBoxItem to insert. For example, text "see @图片" with the caret at the end
// gives at=4 and query "图片", which matches every slot tag. AcceptMention sets insertingMention
// while it rewrites the text, so a call made during that rewrite closes the popup rather than
// rebuilding it.
mentionPopup.IsOpen=mentionOptions.Items.Count>0;if(mentionOptions.Items.Count>0)mentionOptions.SelectedIndex=0;}
/// 用选中的标签替换 @ 之后已输入的文字，插入 @图片N。
public void AcceptMention(){if(!(mentionOptions.SelectedItem is ListBoxItem item)||mentionStart<0)return;int end=prompt.CaretIndex;if(end<mentionStart||end>prompt.Text.Length)return;insertingMention=true;try{string tag="@"+Data.S(item.Tag)+" ";prompt.Text=prompt.Text.Remove(mentionStart,end-mentionStart).Insert(mentionStart,tag);prompt.CaretIndex=mentionStart+tag.Length;mentionPopup.IsOpen=false;prompt.Focus();}finally{insertingMention=false;}}
/// <summary>
/// Null-safe check that is true only while the mention popup is showing.
/// </summary>
public bool MentionPickerOpen()=>mentionPopup!=null&&mentionPopup.IsOpen;
/// 在光标处插入当前参考图的 @图片N。
void Mention(){if(Selected==null)return;var reference=RefSelection();if(reference==null){ShowError("请先选中一张已连接的参考图片");return;}modes.SelectedIndex=1;var slots=Data.D(Data.Get(Selected,"referenceSlots",null));string tag="@图片"+Data.S(Data.Get(slots,Data.Text(reference,"id",""),null))+" ";int index=prompt.CaretIndex;prompt.Text=prompt.Text.Insert(index,tag);prompt.CaretIndex=index+tag.Length;prompt.Focus();}
/// 断开给定连线，记录撤销并保存。
public void DisconnectEdges(IEnumerable<Dictionary<string,object>> edges){var remove=edges.ToList();if(remove.Count==0)return;PushUndo();Edges.RemoveAll(edge=>remove.Contains(edge));MarkDirty();RefreshReferences();Surface.InvalidateVisual();Notify("已断开 "+remove.Count+" 条连接",false,false);}
/// 从视频或图片节点向目标节点添加连线。
public void Connect(string from,string to){var source=Nodes.FirstOrDefault(item=>Data.Text(item,"id","")==from);var target=Nodes.FirstOrDefault(item=>Data.Text(item,"id","")==to);if(source==null||target==null||!new[]{"video","image"}.Contains(Data.Text(source,"type","")))return;if(from==to)return;if(Edges.Any(e=>e.Is("from",from)&&e.Is("to",to)))return;if(Data.Text(target,"type","")=="image"&&Edges.Count(e=>e.Is("from",from))>=10){ShowError("每个视频最多连接10张参考图");return;}PushUndo();Edges.Add(Data.Obj("from",from,"to",to));Select(source);MarkDirty();Surface.InvalidateVisual();string refName=Data.Text(target,"refName","图片");if(string.IsNullOrWhiteSpace(refName))refName="图片";string targetName=Data.Text(source,"type","")=="video"?"视频 "+(Nodes.Where(item=>Data.Text(item,"type","")=="video").ToList().IndexOf(source)+1):Data.Text(source,"refName","图片生成节点");Notify(refName+" 图片已连接到 "+targetName+" 节点",false,true);}
/// 新节点创建在当前可视中心，并立刻选中以便输入提示词或拖上参考图。
public Dictionary<string,object> AddNode(string type){double width=type=="video"?320:240,height=type=="text"?160:180;var center=Surface.World(new Point(Surface.ActualWidth/2,Surface.ActualHeight/2));var node=Data.Obj("id",Guid.NewGuid().ToString(),"type",type,"x",center.X-width/2,"y",center.Y-height/2,"prompt","","duration","15","model","网页当前模型","referenceMode","sort","generationNode",type=="image");PushUndo();Nodes.Add(node);MarkDirty();RefreshLists();
// 选中新节点后恢复原来的视图位置。
double x=Surface.PanX,y=Surface.PanY;Select(node);Surface.PanX=x;Surface.PanY=y;PositionFloatingEditor();Surface.InvalidateVisual();return node;}
/// <summary>
/// Public wrapper that lets code outside this window report a drop failure through the same
/// ShowError path.
/// </summary>
public void ReportDropError(string message)=>ShowError(message);
/// <summary>
/// Stores pan and zoom in Board["view"] as x, y and z, then marks the board dirty so the view is
/// written with the next save.
/// </summary>
public void SaveView(){Board["view"]=Data.Obj("x",Surface.PanX,"y",Surface.PanY,"z",Surface.Zoom);MarkDirty();}
/// <summary>
/// Stop followed by Start restarts the timer, so a burst of edits leads to a single save one
/// interval after the last edit. The footer shows the saving text until then.
/// </summary>
public void MarkDirty(){dirty=true;this.Find<TextBlock>("Foot").Text="正在保存…";saveTimer.Stop();saveTimer.Start();}
/// 退出时另写一份画布备份到本机用户数据目录。
public void SaveExitBackup(){if(Board.Count==0)return;string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WelveBex","exit-backups",string.IsNullOrEmpty(Client.UserId)?"local":Client.UserId);Directory.CreateDirectory(dir);Board["nodes"]=Nodes;Board["edges"]=Edges;string id=Data.Text(Board,"id","");if(id.Length==0||id.Any(ch=>!char.IsLetterOrDigit(ch)&&ch!='-'))id="current";string file=Path.Combine(dir,id+".json");File.WriteAllText(file+".tmp",Data.Json.Serialize(Board),System.Text.Encoding.UTF8);if(File.Exists(file))File.Delete(file);File.Move(file+".tmp",file);}
/// <summary>
/// An empty accountId means no account is selected, so this throws with a message asking the user
/// to add and log in to an account.
/// </summary>
void RequireAccount(){if(accountId=="")throw new InvalidOperationException("请先添加并登录豆包账号");}
/// <summary>
/// Returns the job whose nodeId equals the node's id, or null. When several jobs share a nodeId,
/// the later one in the list overwrites the earlier one in the index, which matches UpdateTask's
/// LastOrDefault. Changes reach the index only when a new object is assigned to State["jobs"], as
/// JobAction does.
/// </summary>
public Dictionary<string,object> TaskFor(Dictionary<string,object> n){
// 按节点 ID 建立任务索引，避免每次线性查找；任务列表对象变化时重建索引。
object jobs=Data.Get(State,"jobs",null);if(!object.ReferenceEquals(jobs,jobsSnapshot)){jobsSnapshot=jobs;jobsByNode.Clear();foreach(var task in Data.Items(jobs))jobsByNode[Data.Text(task,"nodeId","")]=task;}
// A null result means no job exists for the node, which NodeStatus shows as not started.
return jobsByNode.TryGetValue(Data.Text(n,"id",""),out var found)?found:null;}
/// 检查是否有任务绑定到该账号。
public bool HasAccountWork(string id)=>Data.Items(Data.Get(State,"jobs",null)).Any(task=>Data.Text(task,"accountId","")==id);
/// 是否存在尚未结束的任务。
public bool HasActiveJobs()=>Data.Items(Data.Get(State,"jobs",null)).Any(task=>new[]{"queued","preparing","uploading","prepared","submitting","awaiting_confirmation","running"}.Contains(Data.Text(task,"status","")));
/// 状态栏只描述当前节点关联的账号，避免把其他账号的网页状态当成本节点状态。
public string TaskAccountHealth(Dictionary<string,object> n){string key=Data.Text(TaskFor(n),"accountId",accountId);var owner=Data.Items(Data.Get(State,"accounts",null)).FirstOrDefault(account=>account.Is("id",key));return Data.Text(owner,"webStatus","closed");}
/// <summary>
/// As in TaskAccountHealth, the account key comes from the node's job and falls back to the current
/// accountId when there is no job. The displayed name prefers cyraroName, then name, then a generic
/// label.
/// </summary>
public string TaskAccountName(Dictionary<string,object> n){string key=Data.Text(TaskFor(n),"accountId",accountId);var owner=Data.Items(Data.Get(State,"accounts",null)).FirstOrDefault(account=>account.Is("id",key));return owner==null?"未选择任务账号":Data.Text(owner,"cyraroName",Data.Text(owner,"name","豆包账号"));}
/// 打开节点任务所绑定的账号浏览器，必要时先切换到该账号。
public async Task OpenNodeAccount(Dictionary<string,object> n){var task=TaskFor(n);string key=task==null?"":Data.Text(task,"accountId","");if(key==""){await Refresh();return;}if(key!=accountId){accounts.SelectedValue=key;RefreshAccounts();SelectAccount(key);}else await Refresh();var owner=Account();if(accountId!=key||owner==null)throw new InvalidOperationException("任务绑定的豆包账号已无法使用，请确认该账号仍存在后重试");await EnsureAccountBrowser(owner);}
/// 把节点任务状态翻译成节点脚注的中文说明。
public string NodeStatus(Dictionary<string,object> n){var task=TaskFor(n);if(task==null)return"等待开始";string status=StatusName(Data.Text(task,"status",""));
// 运行中的任务若回复里带有预计时长，则一并显示。
if(Data.Text(task,"status","")=="running"){var wait=System.Text.RegularExpressions.Regex.Match(Data.Text(task,"providerReply",""),"(?:预计|大约|约需)\\s*(?:需要|等待|耗时)?\\s*(\\d+(?:\\.\\d+)?(?:\\s*[-—~～至到]\\s*\\d+(?:\\.\\d+)?)?)\\s*(分钟|秒)");if(wait.Success)status="正在生成 · 预计 "+wait.Groups[1].Value+" "+wait.Groups[2].Value;}return status;}
/// 账号网页登录状态的中文说明。
public static string AccountStatus(string value)=>value switch{"logged_in"=>"已登录","waiting_login"=>"等待扫码","closed"=>"未打开","unavailable"=>"连接异常","checking"=>"正在检查","opening"=>"正在打开","expired"=>"登录已失效","error"=>"连接异常",_=>"待检查"};
/// 任务状态的中文说明。
public static string StatusName(string s)=>s switch{"succeeded"=>"已完成","running"=>"正在生成，请稍候","attention"=>"需要处理","cancelled"=>"已取消","uploading"=>"正在上传参考图片","queued"=>"等待提交","preparing"=>"正在准备生成任务","prepared"=>"提示词已就绪","submitting"=>"正在提交任务","awaiting_confirmation"=>"等待豆包确认","validated"=>"素材引用已验证","expired"=>"任务已过期","failed"=>"生成失败",_=>string.IsNullOrEmpty(s)?"等待开始":"正在检查任务状态"};
/// <summary>
/// Syncs the inspector with the selected node's latest job: status text, feedback, progress and
/// which task buttons are visible.
/// </summary>
void UpdateTask(){
RefreshCurrentAccount();
// LastOrDefault picks the job that appears latest in the jobs list for the selected node.
var task=Selected==null?null:Data.Items(Data.Get(State,"jobs",null)).LastOrDefault(j=>Data.Text(j,"nodeId","")==Data.Text(Selected,"id",""));
// JobAction sends the id of this stored job, so it must be set before any task button is used.
job=task;
status.Visibility=task==null?Visibility.Collapsed:Visibility.Visible;progress.Visibility=task==null?Visibility.Collapsed:Visibility.Visible;
// Play is always hidden here. Download and Resolve need a videoUrl, Resubmit appears for finished,
// cancelled, failed, expired or attention jobs, and Restore appears only for cancelled jobs.
foreach(string action in new[]{"Play","Download","RefreshTask","CancelTask","RestoreTask","ResumeTask","ResolveTask","ResubmitTask"}){bool playable=task!=null&&Data.Text(task,"videoUrl","")!="",show=task!=null;if(action=="Play")show=false;if(action=="Download"||action=="ResolveTask")show=playable;if(action=="ResubmitTask")show=task!=null&&new[]{"cancelled","failed","expired","attention","succeeded"}.Contains(Data.Text(task,"status",""));if(action=="RestoreTask")show=Data.Text(task,"status","")=="cancelled";
// 只有需要处理且尚未提交的任务才显示“继续”。
if(action=="ResumeTask")show=Data.Text(task,"status","")=="attention"&&!Convert.ToBoolean(Data.Get(task,"submitted",false));
// Cancel is offered for any job not yet in a final state, for example "running" or "attention".
// Each button is found by the same name as its action string.
if(action=="CancelTask")show=task!=null&&!new[]{"succeeded","cancelled","failed","expired"}.Contains(Data.Text(task,"status",""));this.Find<Button>(action).Visibility=show?Visibility.Visible:Visibility.Collapsed;}
// Only image nodes get the image label, and every other node type shows the video label.
this.Find<Button>("Generate").Content=Data.Text(Selected,"type","")=="image"?"生成图片 →":"生成视频 →";
// Feedback shows the job's error when present, otherwise its stage message.
status.Text=task==null?"配置视频后开始生成":StatusName(Data.Text(task,"status",""));feedback.Text=task==null?"":Data.Text(task,"error",Data.Text(task,"stageMessage",""));
// Attention and failed jobs get a red feedback colour and all others get grey. In-progress
// statuses make the bar indeterminate, and the bar shows 100 only for succeeded.
feedback.Foreground=new SolidColorBrush((Data.Text(task,"status","")=="attention"||Data.Text(task,"status","")=="failed")?Color.FromRgb(195,65,85):Color.FromRgb(135,135,135));progress.IsIndeterminate=task!=null&&new[]{"running","uploading","awaiting_confirmation","queued","prepared","submitting"}.Contains(Data.Text(task,"status",""));progress.Value=Data.Text(task,"status","")=="succeeded"?100:0;}
/// <summary>
/// Download and play run locally, and every other route is sent to Client with the current job's
/// id.
/// </summary>
async Task JobAction(string route){
try{
// Only the listed routes, or any route containing "ping", replace State["jobs"] with the result's
// jobs, keeping the old list if the result has none. For example, "job_cancel" swaps in the
// returned list, which also makes TaskFor rebuild its index. Errors are shown to the user instead
// of being thrown.
Dictionary<string,object> result=null;if(route=="job_download")await Download();else if(route=="job_play")await Play();else result=await Client.Call(route,new{id=Data.Text(job,"id","")});var resultJobsSource=route.Contains("ping")||route=="job_resubmit"||route=="job_cancel"||route=="job_resolve"||route=="job_resume"||route=="job_reconcile"||route=="reconcile_jobs"?result:null;if(resultJobsSource!=null)State["jobs"]=Data.Get(resultJobsSource,"jobs",State["jobs"]);RefreshAll();UpdateTask();Surface.InvalidateVisual();}catch(Exception error){ShowError(error.Message);}}
public async Task PlayNodeFrom(Dictionary<string,object> node){
// Play works on Selected, so a different node is selected and centered first, followed by a 150 ms
// wait.
var current=Selected;if(current!=null&&!object.ReferenceEquals(current,node)){Select(node);Surface.CenterNode(node);await Task.Delay(150);}
await Play();}
/// 播放当前活动节点的视频。
public async Task PlaySelectedVideo(){if(Selected==null)return;await Play();}
async Task Play(){
// The token is captured before any await, and AssertPlayable later checks it against the current
// selection after the account switch.
try{var token=WebContextChange.Capture(Selected);
var current=Data.LatestJob(Selected,Data.Get(State,"jobs",null));if(current==null)throw new InvalidOperationException("请先选中已完成的节点");string path;try{
await PlayFollowsNodeAccount();token.AssertPlayable(Selected);
// The job is read again after the awaits because the jobs in State may have changed meanwhile.
current=Data.LatestJob(Selected,Data.Get(State,"jobs",null));if(current==null)throw new InvalidOperationException("请先选中已完成的节点");path=await VideoPathFor(current);
}finally{videoCacheRequests.Remove(Data.Text(current,"videoUrl",""));}await PlayVideoFile(path,Data.Text(current,"id",""),true);}catch(Exception e){ShowError(e.Message);}}
/// <summary>
/// Download reads Selected, so the node is selected first.
/// </summary>
public async Task DownloadNode(Dictionary<string,object> node){try{RefreshLists();Select(node);await Download();}catch(Exception e){ShowError(e.Message);}}
/// 与播放一样先取得缓存文件，再复制到用户选择的位置。
async Task Download(){
var token=WebContextChange.Capture(Selected);var current=Data.LatestJob(Selected,Data.Get(State,"jobs",null));if(current==null)throw new InvalidOperationException("请先选中已完成的节点");
// Follows the same account switch and token check as Play before any file work.
await PlayFollowsNodeAccount();token.AssertPlayable(Selected);
current=Data.LatestJob(Selected,Data.Get(State,"jobs",null));if(current==null||Data.Text(current,"videoUrl","")=="")throw new InvalidOperationException("请先解析视频链接");
// When a download_cancel item exists, the cache request is dropped and the method returns without
// showing a dialog.
var source=await VideoPathFor(current);if(ItemCount("download_cancel")>0){videoCacheRequests.Remove(Data.Text(current,"videoUrl",""));return;}
// The cache file must still exist, because the copy is made from this local path.
if(string.IsNullOrEmpty(source)||!File.Exists(source))throw new InvalidOperationException("视频缓存已因任务变更失效，请重新下载");
var dialog=new Microsoft.Win32.SaveFileDialog{FileName=Path.GetFileName(source),Filter="视频文件|*.mp4|所有文件|*.*"};
// Cancelling the dialog leaves ok false and nothing is copied.
bool ok=dialog.ShowDialog(this)==true;string target=dialog.FileName;
// The copy itself is requested through Client with the node id and a download task type.
if(ok)await Client.Call("copy_file",Data.Obj("source",source,"target",target,"nodeId",Data.Text(current,"nodeId",""),"taskType","download"));}
/// <summary>
/// An empty board gets pan 50,50 and zoom 0.7. Otherwise zoom fits the node bounding box with 80 px
/// of margin, reserving 590 px of height when a node is selected and the inspector is visible, and
/// is clamped to the range 0.2 to 1. For example, a 1200×800 surface with a 1000×400 box and no
/// selection gives min(1.12, 1.8), which clamps to 1. Pan then puts the box's top-left corner at
/// 40,40 on screen, and Max(…,1) avoids division by zero.
/// </summary>
void Fit(){if(Nodes.Count==0){Surface.PanX=50;Surface.PanY=50;Surface.Zoom=.7;Surface.InvalidateVisual();SaveView();return;}double x=Nodes.Min(n=>Data.Num(n,"x",0)),y=Nodes.Min(n=>Data.Num(n,"y",0)),w=Nodes.Max(n=>Data.Num(n,"x",0)+Surface.WidthOf(n))-x,h=Nodes.Max(n=>Data.Num(n,"y",0)+Surface.HeightOf(n))-y;Surface.Zoom=Math.Max(.2,Math.Min(1,Math.Min((Surface.ActualWidth-80)/Math.Max(w,1),(Surface.ActualHeight-(Selected==null||this.Find<Border>("InspectorPanel").Visibility!=Visibility.Visible?80:590))/Math.Max(h,1))));Surface.PanX=40-x*Surface.Zoom;Surface.PanY=40-y*Surface.Zoom;Surface.InvalidateVisual();SaveView();}}}
