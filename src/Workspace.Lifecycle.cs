/*
 * Runs the workspace window's lifecycle. On load it fetches state, starts polling and warms up the
 * chosen account. Each poll tick pulls jobs and accounts, follows up accounts waiting for login
 * and jobs still creating, then refetches and reloads the board only when the user is not editing.
 * Closing is intercepted so the canvas is saved and the backend released, each within a bounded
 * wait. The shared closing flag lets the final Close pass straight through OnClosing.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Web.Script.Serialization;

namespace WelveBex
{
    public partial class Workspace : Window
    {
        async Task ResolveVideo()
        {
            await JobAction("resolve-video");
        }

        async Task Logout()
        {
            await Save();
            await Client.Call("/auth/logout","POST",null);
            // The flag is set before Close so OnClosing takes its quick path instead of saving a
            // second time.
            closing = true;
            poll.Stop();
            var login=new LoginWindow();
            // The login window becomes the main window before this one closes.
            Application.Current.MainWindow=login;
            login.Show();
            Close();
        }

        async void OnLoaded(object s,RoutedEventArgs e)    // 首次加载画布与账号列表，必要时触发账号设置
        {
            try
            {
                await LoadState(true);
                poll.Start();
                if(accountId!="")
                    await PrepareSelectedAccount(accountId);
            }
            catch(Exception ex){ShowError(ex.Message);}
        }

        async Task PrepareSelectedAccount(string id)    // 当前账号后台预热
        {
            if(Testing || string.IsNullOrEmpty(id))return;
            try
            {
                await Client.Call("/api/account-select","POST",Data.Obj("id",id));
                // The selected account may change while the call is pending, so only the
                // still-current account updates the footer.
                if(id==accountId)Find<TextBlock>("Foot").Text="当前账号已在后台就绪";
            }
            catch(Exception ex){if(id==accountId)Find<TextBlock>("Foot").Text="后台打开账号失败："+ex.Message;}
        }

        async void Tick(object s,EventArgs e)              // 轮询任务与账号状态，静默更新
        {
            // The tick is async void and can fire again while awaiting, so this flag, reset in
            // finally, keeps ticks from overlapping.
            if(refreshing)return;
            refreshing=true;
            try
            {
                var st=await Client.Call("/api/state","GET");
                var data=Data.D(st);
                State["jobs"]=Data.Get(data,"jobs",null);
                State["accounts"]=Data.Get(data,"accounts",null);
                RefreshTasks();
                UpdateTask();
                Surface.InvalidateVisual();
                await Surface.LoadPictures();
                foreach(var a in Data.Items(Data.Get(State,"accounts",null)).Where(x=>Data.Text(x,"status","")=="waiting_login"))
                {
                    var web=await Client.Call("/api/web-status","POST",Data.Obj("id",Data.Text(a,"id","")));
                    // Web-status fields are merged into the account dictionary in place, so the
                    // webStatus read next comes from this response.
                    foreach(var kv in Data.D(web)) a[kv.Key]=kv.Value;
                    var id=Data.Text(a,"id","");
                    // Remove succeeds only once per id, so the window is restored only once for
                    // each account queued in loginAccountsToHide.
                    if(Data.Text(a,"webStatus","")=="logged_in" && loginAccountsToHide.Remove(id))
                    {
                        await Client.Call("/api/browser-view","POST",Data.Obj("id",id,"show",false));    // 登录完成但仍停在窗口1时切到画布窗口
                        HeaderSection("canvas");
                        Show();
                        WindowState=WindowState.Normal;
                        Activate();
                        Notify("账号已登录，已返回画布",false,false);
                    }
                }
                RefreshAccountCards();
                // Every tick, each job still creating with an empty videoUrl is posted again with
                // syncVideo false.
                foreach(var j in Data.Items(Data.Get(State,"jobs",null)).Where(x=>Data.Text(x,"status","")=="creating" && Data.Text(x,"videoUrl","")==""))
                    await Client.Call("/api/job","POST",Data.Obj("id",Data.Text(j,"id",""),"accountId",Data.Text(j,"accountId",""),"syncVideo",false));
                // State is fetched again so the board comparison sees changes made by the calls
                // above; only jobs are replaced, keeping the merged account data.
                st=await Client.Call("/api/state","GET");
                data=Data.D(st);
                State["jobs"]=Data.Get(data,"jobs",null);
                // 任务在 AI 端更新后自动刷新画布上的视频节点
                if(!dirty&&!saving&&!Surface.IsMouseCaptured&&!prompt.IsKeyboardFocusWithin&&!name.IsKeyboardFocusWithin&&!duration.IsKeyboardFocusWithin)
                {
                    // The server copy is looked up in canvases by the current board's id; a
                    // missing entry gives null and skips the reload.
                    var bd=Data.Get(Data.Get(data,"canvases",null),Data.Text(Board,"id",""),null);
                    // Reloading only when nodes, edges or name differ avoids resetting the board
                    // on every tick.
                    if(bd!=null && (!Data.Same(Data.Get(bd,"nodes",null),Nodes) || !Data.Same(Data.Get(bd,"edges",null),Edges) || Data.Text(bd,"name","")!=Data.Text(Board,"name","")))
                    {
                        Board=Data.D(bd);
                        LoadBoard();
                    }
                }
                RefreshTasks();
                UpdateTask();
                Surface.InvalidateVisual();
            }
            catch(Exception ex){Find<TextBlock>("Foot").Text=ex.Message;}
            finally{refreshing=false;}
        }

        async void OnClosing(object s,System.ComponentModel.CancelEventArgs e)
        {
            if(e.Cancel)return;    // 已最小化到托盘
            if(notice!=null)notice.IsOpen=false;
            if(noticeTimer!=null)noticeTimer.Stop();
            if(closing || Testing)
            {
                poll.Stop();if(tray!=null)tray.Dispose();return;
            }
            e.Cancel=true;
            // A disabled window means shutdown is already under way, so a repeated close only
            // marks closing and queues another Close.
            if(!IsEnabled)
            {
                closing=true;Dispatcher.BeginInvoke(new Action(Close));return;
            }
            IsEnabled=false;
            poll.Stop();
            try
            {
                SaveExitBackup();
                var save=Save();                    // 第一拍只保存画布，关闭窗口不等待 AI 资源释放
                // Saving is given at most 2.5 seconds; reading Exception afterwards observes a
                // fault so it is not left unobserved.
                await Task.WhenAny(save,Task.Delay(2500));
                if(save.IsFaulted){var _=save.Exception;}
                var release=Client.Call("/api/desktop-exit","POST",Data.Obj());   // 第二拍释放 AI 窗口和端口，失败由守护兜底
                await Task.WhenAny(release,Task.Delay(1000));
                if(release.IsFaulted){var _=release.Exception;}
            }
            catch{}
            finally{closing=true;if(tray!=null)tray.Dispose();Close();}
        }

        async Task ExitApp()
        {
            // 退出流程(忽略异常直接关闭)
            try
            {
                await Save();
            }
            catch{}
            // Saving has already run here, so closing is set to make OnClosing skip its own save
            // and release steps.
            closing=true;
            Close();
        }
    }
}
