/*
 * Toolbar and menu actions for the Workspace window. Each action sends a request through
 * Client.Call, with a body built by Data.Obj, and then usually reloads with LoadState. Board
 * actions that replace or reload the canvas call Save first. Account actions work on the shared
 * accountId field after RequireAccount. The four job actions differ only in the verb they pass to
 * JobAction.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WelveBex
{
    public partial class Workspace : Window
    {
        async System.Threading.Tasks.Task NewBoard()
        {
            await Save();
            // The POST reply becomes the current Board before LoadState reloads around it.
            Board = Data.D(await Client.Call("/api/canvases", "POST", Data.Obj()));
            await LoadState();
        }

        async System.Threading.Tasks.Task RenameBoard()
        {
            string name = Ask("画布名称", Data.Text(Board, "name", ""));
            // A null answer from Ask ends the rename without sending a request.
            if (name == null) return;
            await Client.Call("/api/canvas-rename", "POST", Data.Obj("canvasId", Data.Text(Board, "id", ""), "name", name));
            await LoadState();
        }

        async System.Threading.Tasks.Task RefreshBoard()
        {
            await Save();
            await LoadState();
        }

        async System.Threading.Tasks.Task AddLogin()
        {
            // 记下新建前已有的账号，用于找出这次新建的
            var before = Data.Items(Data.Get(State, "accounts", null)).Select(account => Data.Text(account, "id", "")).ToList();
            var added = Data.D(await Client.Call("/api/accounts", "POST", Data.Obj()));
            // The new account is the first id not in the earlier list. For example, ids a,b before
            // and a,b,c after select c. With no new id, the action throws.
            var acc = Data.Items(Data.Get(added, "accounts", null)).FirstOrDefault(account => !before.Contains(Data.Text(account, "id", "")));
            if (acc == null) throw new InvalidOperationException("添加账号失败");
            accountId = Data.Text(acc, "id", "");
            // The id is added to loginAccountsToHide before either reload runs.
            loginAccountsToHide.Add(accountId);
            await LoadState(false);
            await Client.Call("/api/login", "POST", Data.Obj("id", accountId));
            await LoadState(false);
        }

        async System.Threading.Tasks.Task OpenLogin()
        {
            RequireAccount();
            await OpenAccountWithFeedback(accountId);
        }

        async System.Threading.Tasks.Task HideBrowser()
        {
            RequireAccount();
            await Client.Call("/api/browser-view", "POST", Data.Obj("id", accountId, "show", false));
        }

        async System.Threading.Tasks.Task RemoveLogin()
        {
            RequireAccount();
            // Declining the confirmation leaves the account untouched.
            if (!Confirm("移除豆包账号", "移除该豆包账号的登录信息？画布与历史任务会保留。")) return;
            await Client.Call("/api/account", "DELETE", Data.Obj("id", accountId));
            await LoadState(false);
        }

        async System.Threading.Tasks.Task AboutAction()
        {
            // 检查更新
            await AppUpdate.Check(this, null, true);
        }

        async System.Threading.Tasks.Task ImportReferenceImages()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "参考图片|*.png;*.jpg;*.jpeg;*.webp";
            dialog.Multiselect = true;
            // Selected files are imported only when ShowDialog returns true.
            if (dialog.ShowDialog() == true) await ImportLibrary(dialog.FileNames);
        }

        /// <summary>
        /// This action and the three below share JobAction and pass only a different verb string.
        /// </summary>
        async System.Threading.Tasks.Task RunJob()
        {
            await JobAction("job");
        }

        async System.Threading.Tasks.Task CancelJob()
        {
            await JobAction("cancel");
        }

        async System.Threading.Tasks.Task RestoreJob()
        {
            await JobAction("restore-job");
        }

        async System.Threading.Tasks.Task ResumeJob()
        {
            await JobAction("resume");
        }
    }
}
