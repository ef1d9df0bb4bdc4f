/*
 * Part of the Workspace window. It holds the window's shared fields: the helper client, the canvas
 * surface, the node, edge and material lists, cached slices of the helper's state, and editor
 * geometry. Most loaders fetch the helper's full state, keep one section in a field or in State,
 * then redraw the matching list. Account actions keep the chosen id in accountId and persist it
 * with WriteAccountChoice. Messages go both to the footer status line and to a single reused popup
 * over the canvas. Canvas edits change Nodes and Edges directly, then mark the board dirty and
 * redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using NForms = System.Windows.Forms;

namespace WelveBex
{
    public partial class Workspace : Window
    {
        /// <summary>
        /// These are public so code outside the window, such as AppUpdate, can use the workspace's
        /// signed-in client.
        /// </summary>
        public Api Client; public CanvasView Surface;
        /// <summary>
        /// State keeps sections of the helper's state reply under names such as "accounts" and
        /// "jobs". Board is the current canvas document, and export copies Nodes and Edges into it.
        /// Selected is the single selected node, or null.
        /// </summary>
        public Dictionary<string,object> State = new Dictionary<string,object>(), Board = new Dictionary<string,object>(), Selected;
        public List<Dictionary<string,object>> Nodes = new List<Dictionary<string,object>>(), Edges = new List<Dictionary<string,object>>(), Materials = new List<Dictionary<string,object>>();
        /// <summary>
        /// The two signatures start as null. ClearTasks and a forced RefreshTaskProgress reset the
        /// task one back to null.
        /// </summary>
        string accountId = "", resourceFilter = "全部", taskCardsSignature, accountCardsSignature;
        ComboBox projects, model, modes; ListBox accounts, resources, tasks, referenceList; TextBox prompt, name, duration; TextBlock heading, status, feedback, user; ProgressBar progress; MediaElement player;
        bool updating, dirty, saving, closing, refreshing, materialsVisible = true, Cancel, insertingMention, draggingEditor;
        /// <summary>
        /// This is true only when the program was started with the --self-test argument.
        /// </summary>
        readonly bool Testing = Environment.GetCommandLineArgs().Contains("--self-test");
        readonly List<string> undo = new List<string>();
        Dictionary<string,object> job; object jobsSnapshot; List<Dictionary<string,object>> library, searchResults;
        readonly Dictionary<string,Dictionary<string,object>> jobsByNode = new Dictionary<string,Dictionary<string,object>>();
        readonly Dictionary<string,Task<string>> videoCacheRequests = new Dictionary<string,Task<string>>();
        readonly HashSet<string> loginAccountsToHide = new HashSet<string>(), openingAccounts = new HashSet<string>(), observedAutoSwitches = new HashSet<string>();
        /// <summary>
        /// Milliseconds since the Unix epoch, in UTC, recorded when the window was constructed.
        /// </summary>
        readonly double accountSessionStarted = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        DispatcherTimer saveTimer, poll, noticeTimer; NForms.NotifyIcon tray; Popup notice, mentionPopup; ListBox mentionOptions; int mentionStart = -1;
        /// <summary>
        /// The floating editor starts at 520×600, with no offset.
        /// </summary>
        readonly ScaleTransform editorScale = new ScaleTransform(); double editorWidth = 520, editorHeight = 600, editorOffsetX, editorOffsetY; int editorResizeEdges; Point editorDragPoint, resizePointer, resizeSize, resizeOffset;
        CheckBox CloseToTrayCheck => Find<CheckBox>("CloseToTrayCheck");

        /// <summary>
        /// Error messages use the red status colour and stay on screen for 5 seconds.
        /// </summary>
        public void ShowError(string message) => Notify(message, true, false);
        /// 画布左上角的短暂提示，同时写入状态栏。
        public void Notify(string message, bool error, bool brief)
        {
            SetStatus(message, error ? "#ED93A6" : "#c4c4c4");
            // The popup and its timer are created on the first call and reused afterwards. Each
            // timer tick closes the popup and stops the timer.
            if (notice == null) { notice = new Popup { AllowsTransparency = true, Placement = PlacementMode.Relative, PlacementTarget = Find<Grid>("CanvasHost"), HorizontalOffset = 24, VerticalOffset = 20 }; noticeTimer = new DispatcherTimer(); noticeTimer.Tick += delegate { noticeTimer.Stop(); notice.IsOpen = false; }; }
            notice.Child = new Border { Background = new SolidColorBrush(error ? Color.FromRgb(74, 38, 46) : Color.FromRgb(44, 44, 44)), BorderBrush = new SolidColorBrush(Color.FromRgb(73, 73, 73)), BorderThickness = new Thickness(.6), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 10, 16, 10), Child = new TextBlock { Text = message, Foreground = new SolidColorBrush(Color.FromRgb(236, 236, 236)), TextWrapping = TextWrapping.Wrap, MaxWidth = 460 } };
            // The timer is stopped before it is restarted, so a new message gets its full time
            // instead of being closed by the previous message's pending tick. A brief message
            // lasts 1.6 seconds even if it is an error; otherwise errors last 5 seconds and other
            // messages 3.
            notice.IsOpen = true; noticeTimer.Stop(); noticeTimer.Interval = TimeSpan.FromSeconds(brief ? 1.6 : error ? 5 : 3); noticeTimer.Start();
        }
        /// <summary>
        /// The colour string is parsed on every call, so a string that is not a valid colour
        /// throws.
        /// </summary>
        void SetStatus(string message, string colour = "#c4c4c4") { var foot = Find<TextBlock>("Foot"); foot.Text = message; foot.Foreground = (Brush)new BrushConverter().ConvertFromString(colour); }

        /// <summary>
        /// Each of these loaders requests the full state and keeps only one section of it. Running
        /// several of them in a row makes one request each.
        /// </summary>
        async Task LoadMaterials() { Materials = Data.Items(Data.Get(Data.Get(await Client.State(), "materials"), "refs")); RefreshLists(); await Surface.LoadPictures(); }
        async Task LoadAccounts() { State["accounts"] = Data.Get(await Client.State(), "accounts"); RefreshAccountCards(); UpdateButtons(); }
        async Task LoadProjects()
        {
            // updating stays true while the items are cleared and re-added, including when the
            // current board's item is selected.
            var loaded = Data.Items(Data.Get(await Client.State(), "projects")); string current = Data.Text(Board, "id"); updating = true; projects.Items.Clear();
            // The current board's item is chosen by matching each Tag with Board's id. If nothing
            // matches, no item is selected.
            foreach (var project in loaded) { var item = new ComboBoxItem { Content = Data.Text(project, "name"), Tag = Data.Text(project, "id") }; projects.Items.Add(item); if (Data.S(item.Tag) == current) projects.SelectedItem = item; }
            updating = false;
        }
        /// <summary>
        /// With force, the task signature is cleared before RefreshTasks runs.
        /// </summary>
        async Task RefreshTaskProgress(bool force = false) { State["jobs"] = Data.Get(await Client.State(), "jobs"); if (force) taskCardsSignature = null; RefreshTasks(); UpdateTask(); Surface.InvalidateVisual(); }
        Task Refresh() => LoadState(false);
        void RefreshAll() { RefreshLists(); RefreshAccountCards(); }
        void RefreshAccounts() => RefreshAccountCards();
        void ClearTasks() { tasks.Items.Clear(); taskCardsSignature = null; }
        Task RefreshAssetInspector() { RefreshReferences(); return Task.CompletedTask; }
        /// 账号列表项对应的账号（项的 Tag 为账号 id）。
        Dictionary<string,object> ListItemData(object item) => Account(Data.S((item as ListBoxItem)?.Tag));
        /// <summary>
        /// Returns the first account whose id matches, or null when State holds no accounts or none
        /// match.
        /// </summary>
        Dictionary<string,object> Account(string id) => Data.Items(Data.Get(State, "accounts")).FirstOrDefault(a => a.Is("id", id));
        Dictionary<string,object> Account() => Account(accountId);
        int ItemCount(string kind) => Data.Items(Data.Get(State, kind)).Count;

        public void DeleteSelected()
        {
            // The multi-selection and the single selected node are combined. When both are empty,
            // the method returns before an undo step is recorded.
            var ids = new HashSet<string>(Surface.SelectedIds); if (Selected != null) ids.Add(Data.Text(Selected, "id")); if (ids.Count == 0) return;
            // The undo snapshot is taken before anything is removed. Edges touching any removed
            // node are removed too, so no edge is left pointing at a missing node.
            PushUndo(); Nodes.RemoveAll(n => ids.Contains(Data.Text(n, "id"))); Edges.RemoveAll(e => ids.Contains(Data.Text(e, "from")) || ids.Contains(Data.Text(e, "to")));
            Surface.ResetSelectionMotion(); Select(null); MarkDirty(); RefreshLists(); Surface.InvalidateVisual();
        }
        /// <summary>
        /// All three account buttons are enabled exactly when the account list has at least one
        /// item.
        /// </summary>
        void UpdateButtons() { foreach (string id in new[] { "OpenAccount", "HideAccount", "DeleteAccount" }) Find<Button>(id).IsEnabled = accounts.Items.Count > 0; }
        /// <summary>
        /// Generate works on the current selection, so the node is selected first. Any failure is
        /// shown in the canvas notice instead of the dispatcher's message box.
        /// </summary>
        async void SubmitVideo(Dictionary<string,object> node) { try { Select(node); await Generate(); } catch (Exception ex) { ShowError(ex.Message); } }
        /// <summary>
        /// The task cancelled is the one TaskFor gives for the node. The forced refresh then
        /// redraws the task cards.
        /// </summary>
        async void CancelVideo(Dictionary<string,object> node) { try { await Client.CancelTask(Data.Text(TaskFor(node), "id")); await RefreshTaskProgress(true); } catch (Exception ex) { ShowError(ex.Message); } }
        void ShowVideoCapability() { RefreshReferences(); UpdateTask(); }

        /// 播放前切到节点任务所用的豆包账号。
        async Task PlayFollowsNodeAccount()
        {
            // The account is taken from the node's most recent job, as found by Data.LatestJob.
            string id = Data.Text(Data.LatestJob(Selected, Data.Get(State, "jobs")), "accountId");
            // Nothing changes when the node has no job, the job already uses the current account,
            // or that account is no longer listed.
            if (id == "" || id == accountId || Account(id) == null) return;
            // The helper is switched first, and the local and saved choice change only after the
            // switch succeeds.
            await Client.SwitchAccount(id); accountId = id; WriteAccountChoice(id); RefreshAccountCards();
        }
        Task PlayVideoFile(string path, string id, bool play)
        {
            // The video URL comes from the job whose id matches; when play is false, nothing
            // happens.
            var task = Data.Items(Data.Get(State, "jobs")).FirstOrDefault(j => j.Is("id", id)); if (play) Surface.PlayNodeVideo(Data.Text(task, "videoUrl"), path);
            return Task.CompletedTask;
        }
        async void BringLoginToFront(string id) { try { await Client.HideAccount(id, false); } catch (Exception ex) { ShowError(ex.Message); } }
        /// 除正在登录的账号外，其余豆包窗口都留在后台。
        async void RefreshAccountWindowVisibility()
        {
            // ToList takes a snapshot before the first await, so State can change while accounts
            // are being hidden. A failure on one account is reported, and the loop goes on to the
            // rest.
            foreach (var account in Data.Items(Data.Get(State, "accounts")).Where(a => !loginAccountsToHide.Contains(Data.Text(a, "id")) && !openingAccounts.Contains(Data.Text(a, "id"))).ToList())
                try { await Client.HideAccount(Data.Text(account, "id"), true); } catch (Exception ex) { ShowError(ex.Message); }
        }
        /// <summary>
        /// An account that is already logged in is only brought forward. Any other account goes
        /// through the opening flow with feedback.
        /// </summary>
        async Task EnsureAccountBrowser(Dictionary<string,object> account) { if (Data.Text(account, "webStatus") == "logged_in") await Client.HideAccount(Data.Text(account, "id"), false); else await OpenAccountWithFeedback(Data.Text(account, "id")); }
        /// <summary>
        /// The account is prepared in the background: the task is discarded and not awaited here.
        /// </summary>
        void SelectAccount(string id) { accountId = id; WriteAccountChoice(id); RefreshAccountCards(); _ = PrepareSelectedAccount(id); }

        void Files() { var menu = BuildFileActions(); menu.PlacementTarget = Find<Button>("Files"); menu.IsOpen = true; }
        /// 文件菜单：[0] 导入画布 JSON，[1] 把当前画布导出为可再导入的 JSON。
        ContextMenu BuildFileActions()
        {
            // The default export name is the board's name, or 画布 when it has none.
            var menu = new ContextMenu(); var import = new MenuItem { Header = "导入画布 JSON…" }; import.Click += ImportBoard; var export = new MenuItem { Header = "导出画布 JSON…" };
            export.Click += delegate
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "画布 JSON|*.json", FileName = Data.Text(Board, "name", "画布") + ".json" }; if (dialog.ShowDialog(this) != true) return;
                // The live Nodes and Edges are written into Board before it is serialised, so the
                // file matches what is on the canvas. A cancelled dialog returns above without
                // changing Board.
                Board["nodes"] = Nodes; Board["edges"] = Edges; File.WriteAllText(dialog.FileName, Data.Json.Serialize(Board), Encoding.UTF8); Notify("画布已导出：" + Path.GetFileName(dialog.FileName), false, false);
            };
            menu.Items.Add(import); menu.Items.Add(export); return menu;
        }
        /// <summary>
        /// Raising Click runs the button's handlers as if it had been clicked, without checking
        /// IsEnabled.
        /// </summary>
        public void ButtonCommand(string name) => Find<Button>(name).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        /// <summary>
        /// Returns null when the dialog is cancelled.
        /// </summary>
        string Ask(string title, string value) => InputDialog(title, "请输入新的" + title + "。", ref value, "保存", title) ? value : null;
        static Brush Ink() => new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));
        /// <summary>
        /// The offset is left-right horizontally and top-bottom vertically. For example, (5, 0, 2,
        /// 0) moves the border 3 units right.
        /// </summary>
        static Border Pixel(Brush brush, double left, double top, double right, double bottom) => new Border { Background = brush, RenderTransform = new TranslateTransform(left - right, top - bottom) };
        static CornerRadius Radius(double radius) => new CornerRadius(radius);
        /// <summary>
        /// Gives the SHA-256 digest as 64 lowercase hex characters, with no dashes.
        /// </summary>
        static string Hash(string file) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        /// 素材面板中的一点换算为画布坐标。
        Point CanvasPointAt(double x, double y) => Surface.World(Find<Border>("MaterialPanel").TranslatePoint(new Point(x, y), Surface));
        void SaveSettings() => WriteAccountChoice(accountId);
        /// <summary>
        /// closing is set and both timers are stopped before the exit request is sent. That request
        /// is not awaited.
        /// </summary>
        void StopProcesses() { closing = true; poll.Stop(); saveTimer.Stop(); _ = Client.Call("/api/desktop-exit", "POST", Data.Obj()); }
    }
}
