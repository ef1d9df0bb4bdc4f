/*
 * Dialog-driven actions for the canvas window. Importing reads a board file, attaches it to a
 * freshly created server canvas, then saves, renames it and refreshes the project list. Exporting
 * copies a finished video to a path the user picks. InputDialog builds a borderless modal window
 * in code; Confirm reuses it without a text box as a yes/no prompt. All of these report errors
 * through ShowError or return early rather than throwing to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace WelveBex
{
    public partial class Workspace : Window
    {
        /// <summary>
        /// The order matters: the current board is saved before it is replaced, and the new board
        /// gets the server's id before it is saved and renamed. If a step fails after the canvas is
        /// created, the message is shown and earlier steps are not undone.
        /// </summary>
        async void ImportBoard(object s, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog { Filter = "画布 JSON|*.json" };
                if (dialog.ShowDialog() != true) return;
                var board = Data.D(Data.Json.DeserializeObject(File.ReadAllText(dialog.FileName)));
                // Only the presence of both keys is checked; their contents are passed on to
                // LoadBoard unvalidated.
                if (!board.ContainsKey("nodes") || !board.ContainsKey("edges")) throw new InvalidOperationException("画布文件格式不正确");
                await Save();
                var created = Data.D(await Client.Call("/api/canvases", "POST", Data.Obj()));
                // Any id in the imported file is overwritten, so the import never writes over the
                // canvas it came from.
                board["id"] = Data.Text(created, "id", "");
                Board = board;
                LoadBoard();
                MarkDirty();
                await Save();
                // The name comes from the file, or falls back to a default title when the file has
                // none.
                await Client.Call("/api/canvas-rename", "POST", Data.Obj("canvasId", Data.Text(Board, "id", ""), "name", Data.Text(board, "name", "导入画布")));
                await LoadProjects();
                await LoadState(true);
            }
            catch (Exception error)
            {
                ShowError(error.Message);
            }
        }

        /// <summary>
        /// Does nothing unless the node's task has succeeded and has a video URL. The suggested
        /// file name numbers the node among video nodes only. For example, the third video node
        /// gives "视频 3.mp4", while a node that is not found gives index -1 + 1 = 0.
        /// </summary>
        async Task ExportVideo(Dictionary<string, object> node)
        {
            var task = TaskFor(node);
            if (Data.Text(task, "status", "") == "succeeded" && Data.Text(task, "videoUrl", "") != "")
            {
                var index = Nodes.Where(item => Data.Text(item, "type", "") == "video").ToList().IndexOf(node) + 1;
                var dialog = new SaveFileDialog { Filter = "MP4 视频|*.mp4", FileName = "视频 " + index + ".mp4" };
                if (dialog.ShowDialog(this) != true) return;
                try
                {
                    Notify("正在下载视频…", false, false);
                    // VideoPathFor yields a local file, possibly already downloaded, that is then
                    // copied to the chosen path.
                    string temporary = await VideoPathFor(task);
                    // If the user picked that same file, the copy is skipped so the file is never
                    // copied onto itself; the comparison uses full paths and ignores case.
                    if (!string.Equals(Path.GetFullPath(temporary), Path.GetFullPath(dialog.FileName), StringComparison.OrdinalIgnoreCase))
                        File.Copy(temporary, dialog.FileName, true);
                    Notify("视频已下载：" + Path.GetFileName(dialog.FileName), false, false);
                    Find<TextBlock>("Foot").Text = "已保存到 " + dialog.FileName;
                }
                catch (Exception error)
                {
                    ShowError("下载失败：" + error.Message);
                }
                return;
            }
        }

        async Task DownloadSelected()
        {
            if (Selected == null) return;
            await DownloadNode(Selected);
        }

        /// <summary>
        /// Returns true only when the confirm button closes the dialog, and only then overwrites
        /// value. A null placeholder omits the text box entirely and shrinks the window from 286 to
        /// 258 pixels tall, which is how Confirm gets a plain prompt.
        /// </summary>
        bool InputDialog(string heading, string message, ref string value, string confirm, string placeholder)
        {
            var dialog = new Window
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                AllowsTransparency = true,
                Background = Brushes.Transparent
            };
            System.Windows.Controls.TextBlock TextBlock(string text, double size, FontWeight weight, Color color) => new System.Windows.Controls.TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = new SolidColorBrush(color), TextWrapping = TextWrapping.Wrap };
            System.Windows.Controls.Button Button(string text, Brush background, Brush foreground, double size, FontWeight weight) => new System.Windows.Controls.Button { Content = text, Background = background, Foreground = foreground, FontSize = size, FontWeight = weight, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            TextBox input = null;
            // With a text box present, blank or whitespace-only text keeps the dialog open and
            // returns focus to the box. Without one, confirming always succeeds.
            RoutedEventHandler save = delegate(object sender, RoutedEventArgs args)
            {
                if (input != null && String.IsNullOrWhiteSpace(input.Text))
                {
                    input.Focus();
                    return;
                }
                dialog.DialogResult = true;
            };
            var shell = new Border
            {
                Width = 630,
                Height = placeholder == null ? 258 : 286,
                Background = Brushes.White,
                BorderBrush = Ink(),
                BorderThickness = new Thickness(2),
                CornerRadius = Radius(30),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 34,
                    ShadowDepth = 16,
                    Color = Color.FromRgb(0x0F, 0x17, 0x2A),
                    Opacity = 0.22
                }
            };
            shell.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args)
            {
                // The drag starts only when the press lands on the border itself, so clicks on the
                // text box or buttons are not swallowed by DragMove.
                if (args.OriginalSource == shell) dialog.DragMove();
            };
            var root = new DockPanel { Margin = new Thickness(40, 34, 40, 34) };
            var stack = new StackPanel();
            stack.Children.Add(TextBlock(heading, 25, FontWeights.Bold, Color.FromRgb(0x0F, 0x17, 0x2A)));
            var detail = TextBlock(message, 17, FontWeights.Medium, Color.FromRgb(0x64, 0x74, 0x8B));
            detail.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(detail);
            root.Children.Add(stack);
            if (placeholder != null)
            {
                input = new TextBox { Text = value, Height = 58, FontSize = 18 };
                input.Background = Brushes.White;
                input.Foreground = Ink();
                input.CaretBrush = Ink();
                input.BorderBrush = Ink();
                input.BorderThickness = new Thickness(1);
                input.Padding = new Thickness(17, 13, 17, 13);
                var placeholderText = TextBlock(placeholder, 18, FontWeights.Medium, Color.FromRgb(0x64, 0x74, 0x8B));
                placeholderText.Margin = new Thickness(21, 14, 0, 0);
                // The placeholder sits over the text box, so disabling hit testing lets clicks
                // reach the box underneath. It is hidden whenever the box has any text, including
                // text passed in through value.
                placeholderText.IsHitTestVisible = false;
                placeholderText.Visibility = String.IsNullOrEmpty(value) ? Visibility.Visible : Visibility.Collapsed;
                input.TextChanged += delegate(object sender, TextChangedEventArgs args)
                {
                    placeholderText.Visibility = String.IsNullOrEmpty(input.Text) ? Visibility.Visible : Visibility.Collapsed;
                };
                var grid = new Grid();
                grid.Children.Add(input);
                grid.Children.Add(placeholderText);
                var wrapper = new Grid { Margin = new Thickness(0, 30, 0, 0) };
                wrapper.Children.Add(Pixel(Ink(), 0, 4, 0, 0));
                wrapper.Children.Add(Pixel(new SolidColorBrush(Color.FromRgb(0x0F, 0x8A, 0x67)), 4, 8, 0, 0));
                wrapper.Children.Add(grid);
                root.Children.Add(wrapper);
            }
            var bar = new Grid { Height = 68, Margin = new Thickness(0, 30, 0, 0) };
            var cancel = Button("取消", new SolidColorBrush(Color.FromRgb(0xF2, 0xF5, 0xF9)), Ink(), 17, FontWeights.Bold);
            cancel.Width = 112;
            cancel.HorizontalAlignment = HorizontalAlignment.Left;
            cancel.Click += delegate
            {
                // Setting DialogResult on a modal window closes it, and ShowDialog then returns
                // false.
                dialog.DialogResult = false;
            };
            var ok = Button(confirm, new SolidColorBrush(Color.FromRgb(0x0F, 0x8A, 0x67)), Brushes.White, 17, FontWeights.Bold);
            ok.Width = 112;
            ok.HorizontalAlignment = HorizontalAlignment.Right;
            ok.Click += save;
            bar.Children.Add(cancel);
            bar.Children.Add(new Border { Height = 3, Margin = new Thickness(0, 3, 0, -3), Background = Ink() });
            bar.Children.Add(new Border { Width = 3, Margin = new Thickness(111, 3, 0, -3), HorizontalAlignment = HorizontalAlignment.Left, Background = Ink() });
            bar.Children.Add(new Border { Width = 3, Margin = new Thickness(0, 3, 111, -3), HorizontalAlignment = HorizontalAlignment.Right, Background = Ink() });
            bar.Children.Add(ok);
            root.Children.Add(bar);
            shell.Child = root;
            dialog.Content = shell;
            // Focus and selection wait until Loaded because the text box cannot take keyboard
            // focus before the window is shown. Selecting all lets typing replace the prefilled
            // value.
            dialog.Loaded += delegate(object sender, RoutedEventArgs args)
            {
                if (input != null)
                {
                    input.Focus();
                    input.SelectAll();
                }
            };
            if (dialog.ShowDialog() != true) return false;
            if (input != null) value = input.Text;
            return true;
        }

        /// <summary>
        /// Passes a null placeholder so no text box is built; the throwaway value is never read
        /// back.
        /// </summary>
        bool Confirm(string heading, string message, string confirm = "确定")
        {
            string value = "";
            return InputDialog(heading, message, ref value, confirm, null);
        }
    }
}
