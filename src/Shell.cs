/*
 * Starts the WPF application with the login window and a dispatcher handler that turns any
 * unhandled UI exception into a warning box, so the program keeps running. The other types here
 * are small shared helpers used by the windows. Some style windows and the tray menu dark. One
 * checks for an app update and either reports the result or hands the install to the workspace's
 * own button. One draws a clock-driven particle animation. Others handle shutdown: a forced
 * process exit, a delayed kill, and a canvas backup for every open workspace. The last aborts an
 * action when the selected node changes during an await.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace WelveBex
{
    /// 程序入口：先显示登录窗口；按钮处理中抛出的提示直接弹给用户，程序继续运行。
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            var app = new App();
            // Setting Handled to true keeps the dispatcher loop alive after the warning box is
            // shown. Exceptions raised in UI event handlers, such as the one thrown by
            // WebContextChange.AssertPlayable, end up here instead of ending the process.
            app.DispatcherUnhandledException += (sender, args) => { MessageBox.Show(args.Exception.Message, "无限画布", MessageBoxButton.OK, MessageBoxImage.Warning); args.Handled = true; };
            // Run blocks until the application shuts down, and the login window becomes the main
            // window.
            app.Run(new LoginWindow());
        }
    }

    /// 任务卡片所对应的画布节点。
    public sealed class NodeCard { public Dictionary<string,object> node; }

    /// 深色窗口外框：深色底色，并请求系统使用深色标题栏。
    public static class WindowFrame
    {
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
        /// <summary>
        /// The background is set at once. The title-bar request has to wait for SourceInitialized,
        /// because WindowInteropHelper gives no native handle before then. Apply therefore has to
        /// be called before the window is shown, or the handler never fires.
        /// </summary>
        public static void Apply(Window window)
        {
            window.Background = new SolidColorBrush(Color.FromRgb(34, 34, 34));
            window.SourceInitialized += delegate { int dark = 1; DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, 20, ref dark, sizeof(int)); };
        }
    }

    /// 向本地助手询问新版本；工作区里交给“检查更新”按钮下载、校验并安装。
    public static class AppUpdate
    {
        /// <summary>
        /// There are three paths. A non-null message is shown as a warning, with no request made.
        /// Otherwise the helper is asked for an update, and interactive only decides whether
        /// "already up to date" is reported, so background checks stay silent.
        /// </summary>
        public static async Task Check(Window owner, string message = null, bool interactive = false)
        {
            if (message != null) { MessageBox.Show(owner, message, "无限画布", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var workspace = owner as Workspace;
            // A workspace reuses its signed-in client; anywhere else a fresh Api is used, and the
            // tests run this check without a token.
            var update = await (workspace == null ? new Api() : workspace.Client).CheckAppUpdate();
            // When the reply has no "version" field, the fixed fallback text is shown in its
            // place.
            if (!Data.B(update, "available")) { if (interactive) MessageBox.Show(owner, "已是最新版本 v" + Data.Text(update, "version", "62") + "。", "无限画布", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Inside a workspace this clicks its CheckUpdate button through ButtonCommand, so
            // download, verification and install all run in that button's handler. The update data
            // fetched here is not passed on.
            if (workspace != null) workspace.ButtonCommand("CheckUpdate");
            else MessageBox.Show(owner, "发现新版本 v" + Data.Text(update, "version") + "，登录后在工作区点击“检查更新”即可安装。", Data.Text(update, "notes", "无限画布新版"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// 登录页背景与运行中任务节点上缓慢漂浮的光点。
    public class ParticleField : FrameworkElement
    {
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Hit testing is off, so controls layered over the field still receive clicks. The
        /// per-frame Rendering handler is attached only while the element is loaded. Once unloaded
        /// it stops redrawing, and the static CompositionTarget event no longer holds a reference
        /// to it.
        /// </summary>
        public ParticleField()
        {
            IsHitTestVisible = false; EventHandler frame = (sender, args) => InvalidateVisual();
            Loaded += delegate { CompositionTarget.Rendering += frame; }; Unloaded += delegate { CompositionTarget.Rendering -= frame; };
        }
        /// <summary>
        /// The stopwatch starts when the element is constructed, so the animation phase counts from
        /// creation, not from the first render.
        /// </summary>
        protected override void OnRender(DrawingContext dc) { Draw(dc, new Rect(RenderSize), clock.Elapsed.TotalSeconds); }
        /// <summary>
        /// Draw is static, so another element can paint the same effect into any rectangle with its
        /// own clock. The particle count is 12 plus one per 9000 square units, capped at 90 extra.
        /// For example, 300×300 gives 90000/9000 = 10, so 22 particles; very large areas stop at
        /// 102.
        /// </summary>
        public static void Draw(DrawingContext dc, Rect area, double seconds)
        {
            if (area.Width <= 0 || area.Height <= 0) return;
            int count = 12 + (int)Math.Min(90, area.Width * area.Height / 9000);
            // The clip keeps swaying particles inside the area. The early return above comes
            // before this push, so every push is matched by the Pop at the end.
            dc.PushClip(new RectangleGeometry(area));
            for (int i = 0; i < count; i++)
            {
                // Both values are fractions in [0,1) that depend only on the index. Each particle
                // therefore keeps the same base position, speed and size on every frame, with no
                // Random state to store.
                double seed = Math.Abs(Math.Sin(i * 12.9898) * 43758.5453) % 1, lift = Math.Abs(Math.Sin(i * 78.233) * 12543.17) % 1;
                // C# % keeps the sign of the dividend, so the sway can go negative. Adding the
                // width and taking % again wraps it into [0,width). For example, with width 100,
                // -5 % 100 = -5, then -5 + 100 = 95, and 95 % 100 = 95.
                double x = area.X + ((seed * area.Width + Math.Sin(seconds * .4 + i) * 14) % area.Width + area.Width) % area.Width;
                // Particles rise at 6 to 22 units per second, depending on seed, and wrap back to
                // the bottom after passing the top.
                double y = area.Bottom - (lift * area.Height + seconds * (6 + seed * 16)) % area.Height;
                // Alpha pulses between 40 and 150.
                byte alpha = (byte)(40 + 110 * Math.Abs(Math.Sin(seconds * .8 + i)));
                // The radius ranges from 1 to 2.6, and a new brush is created for each particle on
                // each frame.
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(alpha, 222, 222, 222)), null, new Point(x, y), 1 + seed * 1.6, 1 + seed * 1.6);
            }
            dc.Pop();
        }
    }

    /// 托盘菜单的深色配色。
    public class TrayPalette : System.Windows.Forms.ProfessionalColorTable
    {
        /// <summary>
        /// Three colours cover every overridden entry; any entry not overridden keeps the
        /// ProfessionalColorTable default.
        /// </summary>
        static readonly System.Drawing.Color Back = System.Drawing.Color.FromArgb(19, 31, 53), Hover = System.Drawing.Color.FromArgb(34, 52, 82), Edge = System.Drawing.Color.FromArgb(52, 70, 98);
        public override System.Drawing.Color ToolStripDropDownBackground => Back;
        public override System.Drawing.Color ImageMarginGradientBegin => Back;
        public override System.Drawing.Color ImageMarginGradientMiddle => Back;
        public override System.Drawing.Color ImageMarginGradientEnd => Back;
        public override System.Drawing.Color MenuBorder => Edge;
        public override System.Drawing.Color MenuItemBorder => Hover;
        public override System.Drawing.Color MenuItemSelected => Hover;
        public override System.Drawing.Color MenuItemSelectedGradientBegin => Hover;
        public override System.Drawing.Color MenuItemSelectedGradientEnd => Hover;
        public override System.Drawing.Color SeparatorDark => Edge;
    }

    static class NativeMethods
    {
        public const int WmClose = 0x0010;
        [DllImport("kernel32.dll")] public static extern IntPtr GetConsoleWindow();
        /// <summary>
        /// PostMessage only queues the message and returns without waiting for the target window to
        /// handle it.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    }

    public static class Native
    {
        /// 退出兜底：程序结束时不等待仍在运行的前台线程。
        public static class Desktop
        {
            /// <summary>
            /// Environment.Exit ends the process with the application's exit code, even while
            /// foreground threads are still running. Application.Current must already exist when
            /// this is called.
            /// </summary>
            public static void ArmHardExit() { Application.Current.Exit += (sender, args) => Environment.Exit(args.ApplicationExitCode); }
            /// <summary>
            /// The timer thread is a background thread, so it cannot keep the process alive by
            /// itself. If the process is still running after the delay, Kill ends it at once.
            /// </summary>
            public static void Terminate(int milliseconds) { new Thread(() => { Thread.Sleep(milliseconds); Process.GetCurrentProcess().Kill(); }) { IsBackground = true }.Start(); }
        }
    }

    /// 退出前为每个打开的工作区写一份画布备份。
    public static class WindowSaved
    {
        /// <summary>
        /// Every backup is written synchronously before the already-completed task is returned, so
        /// awaiting it adds no delay. It must run on the UI thread, because
        /// Application.Current.Windows needs dispatcher access.
        /// </summary>
        public static Task Flush() { foreach (var workspace in Application.Current.Windows.OfType<Workspace>()) workspace.SaveExitBackup(); return Task.CompletedTask; }
    }

    /// 记下开始等待时选中的节点；等待之后选中已变化时中止。
    public sealed class WebContextChange
    {
        readonly Dictionary<string,object> node;
        WebContextChange(Dictionary<string,object> node) { this.node = node; }
        public static WebContextChange Capture(Dictionary<string,object> node) { return new WebContextChange(node); }
        /// <summary>
        /// The check compares references. A node replaced by an equal copy still counts as a
        /// change, and a captured null passes only against a current null.
        /// </summary>
        public void AssertPlayable(Dictionary<string,object> current) { if (!ReferenceEquals(node, current)) throw new InvalidOperationException("选中的节点已变化，请重新选择后再试"); }
    }
}
