/*
 * Handles window lifetime and the tray icon for the workspace, plus small lookups over node, edge
 * and job dictionaries. The "more actions" menu passes each entry on to an existing named button
 * by raising its Click, so the menu holds no logic of its own. Auto-save, hiding, closing and tray
 * exit each stop the save timer and await Save before acting. The Cancel flag lets WindowClosing
 * block the first close, save, and then close again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WelveBex{
public partial class Workspace : Window{
  void ShowMoreActions(){
  ContextMenu menu=new ContextMenu();
  // Each pair holds a menu header and the name of the button whose Click that entry replays.
  string[][] items=new[]{new[]{"新建画布","NewBoard"},new[]{"重命名画布","RenameBoard"},new[]{"刷新状态","Sync"},new[]{"打开豆包 / 登录","OpenAccount"},new[]{"隐藏豆包窗口","HideAccount"},new[]{"移除豆包账号","DeleteAccount"},new[]{"退出平台账号","Logout"}};
  foreach(string[] item in items){
   string action=item[1];
   MenuItem menuItem=new MenuItem{Header=item[0]};
   menuItem.Click+=delegate{Find<System.Windows.Controls.Button>(action).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));};
   menu.Items.Add(menuItem);
  }
  menu.PlacementTarget=Find<System.Windows.Controls.Button>("MoreActions");
  menu.IsOpen=true;
 }
 /// <summary>
 /// After the delay, a thrown check is retried as a second call that carries the error message and
 /// passes true.
 /// </summary>
 async Task CheckUpdatesLater(){await Task.Delay(1200);
  try{await AppUpdate.Check(this,null,false);}catch(Exception exception){await AppUpdate.Check(this,"后台更新检查失败："+exception.Message,true);}}
 async void AutoSaveTick(object s,EventArgs e){
  try{saveTimer.Stop();await Save();}catch(Exception ex){ShowError(ex.Message);}}
 async void HideToTray(object s,RoutedEventArgs e){
  try{saveTimer.Stop();await Save();}catch(Exception ex){ShowError(ex.Message);return;}
  Cancel=false;Hide();
  if(tray!=null)tray.ShowBalloonTip(2200,"无限画布","程序仍在后台运行。关闭托盘图标才会退出。",System.Windows.Forms.ToolTipIcon.Info);
  SaveSettings();}
 /// <summary>
 /// The first pass cancels the close so the async save can finish. Setting Cancel to true before
 /// calling Close makes the re-entered handler return early, so the window really closes.
 /// </summary>
 async void WindowClosing(object s,CancelEventArgs e){if(Cancel)return;e.Cancel=true;
  try{saveTimer.Stop();await Save();}catch(Exception ex){ShowError(ex.Message);}Cancel=true;Close();}
 /// <summary>
 /// Dispatcher.Invoke runs these window calls on the UI thread that owns the window.
 /// </summary>
 void TrayOpen(object s,EventArgs e)=>Dispatcher.Invoke(delegate{
  Show();WindowState=WindowState.Normal;Activate();});
 void TrayShow(object s,EventArgs e)=>Dispatcher.Invoke(delegate{Show();Activate();});
  void TrayExit(object s,EventArgs e)=>Dispatcher.Invoke(async delegate{
  // A failed save stops the exit here, so processes and the tray icon stay alive.
  try{saveTimer.Stop();await Save();}catch(Exception ex){ShowError(ex.Message);return;}
  Cancel=false;StopProcesses();tray.Visible=false;Close();});
 bool IsAccountInUse(Dictionary<string,object> item){
  return Data.Text(item,"id","")==accountId||loginAccountsToHide.Contains(Data.Text(item,"id",""))||HasAccountWork(Data.Text(item,"id",""));
 }
 static bool IsActiveJob(Dictionary<string,object> j){
  // Status must exactly match one of these seven values. A missing status reads as "" and counts
  // as inactive.
  return new[]{"queued","uploading","preparing","prepared","submitting","awaiting_confirmation","running"}.Contains(Data.Text(j,"status",""));
 }
 static string AssetIdOf(Dictionary<string,object> r){return Data.Text(r,"assetId","");}
 /// <summary>
 /// True when the edge's "to" equals the selected node's id.
 /// </summary>
 bool TargetsSelected(Dictionary<string,object> e){return Data.Text(e,"to","")==Data.Text(Selected,"id","");}
 Dictionary<string,object> SourceNode(Dictionary<string,object> e){
  return Nodes.FirstOrDefault(delegate(Dictionary<string,object> n){
   return Data.Text(n,"id","")==Data.Text(e,"from","");
  });
 }
 static bool IsTextNode(Dictionary<string,object> n){return n!=null&&Data.Text(n,"type","")=="text";}
 static string PromptOf(Dictionary<string,object> n){return Data.Text(n,"prompt","");}
}}
