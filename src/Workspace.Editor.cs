/*
 * Partial Workspace window code that lists video nodes as task cards, fills and places the
 * floating editor panel for the selected node, and keeps each node's image references in numbered
 * slots. The editor's place is stored as editorOffsetX/Y in canvas units relative to Selected, and
 * editorWidth/Height in unscaled panel units. PositionFloatingEditor turns these into screen units
 * with Surface.Zoom and PanX/PanY. Select must set Selected before RefreshReferences and
 * RevealFloatingEditor run, because both read it. References() writes slot numbers back into
 * Selected, and MoveReference and RefreshReferences build on those numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;

namespace WelveBex
{
    public partial class Workspace : Window
    {
        /// <summary>
        /// Rebuilds the task list from the video nodes, one card per node, numbered in canvas order
        /// starting at 1.
        /// </summary>
        private void RefreshTasks()
        {
            // The JSON snapshot covers the canvas id and each video node's id, prompt and task, so
            // any change to these values changes the string.
            var snapshot = Data.Json.Serialize(Data.Obj("canvas", Data.Text(Board, "id"), "nodes", Nodes
                .Where(n => Data.Text(n, "type") == "video")
                .Select(n => Data.Obj("id", Data.Text(n, "id"), "prompt", Data.Text(n, "prompt"), "task", TaskFor(n))).ToArray()));
            // An unchanged snapshot skips the rebuild, so a repeated call with the same data keeps
            // the existing cards and media elements.
            if (snapshot == taskCardsSignature) return;
            taskCardsSignature = snapshot;
            tasks.Items.Clear();
            int number = 0;
            foreach (Dictionary<string, object> node in Nodes.Where(n => Data.Text(n, "type") == "video"))
            {
                number++;
                Dictionary<string, object> task = TaskFor(node); string state = Data.Text(task, "status");
                StackPanel stack = new StackPanel { Width = 174, Margin = new Thickness(8) };
                DockPanel title = new DockPanel(); title.Children.Add(new TextBlock { Text = "视频 " + number, FontSize = 15, FontWeight = FontWeights.SemiBold });
                stack.Children.Add(title);
                // The text is green for "succeeded", red for "attention" or "failed", and grey for
                // any other state, including a node with no task.
                stack.Children.Add(new TextBlock { Text = task == null ? "等待开始" : NodeStatus(node), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(state == "succeeded" ? Color.FromRgb(169,199,154) : state == "attention" || state == "failed" ? Color.FromRgb(226,143,157) : Color.FromRgb(180,190,204)), Margin = new Thickness(0,9,0,10) });
                Border preview = new Border { Height = 105, Background = new SolidColorBrush(Color.FromRgb(25,25,25)), CornerRadius = new CornerRadius(8), ClipToBounds = true, Margin = new Thickness(0,0,0,10) };
                preview.Child = new TextBlock { Text = state == "succeeded" ? "视频已完成，等待同步结果" : task == null ? "尚未提交任务" : "视频返回后在这里显示", Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                // A video URL replaces the placeholder text with a muted, manually controlled
                // MediaElement.
                if (Data.Text(task, "videoUrl") != "")
                {
                    MediaElement media = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Volume = 0, Stretch = Stretch.Uniform, IsHitTestVisible = false };
                    // VideoPreview receives the card context, and its handlers follow the media
                    // element's Loaded and Unloaded events.
                    VideoPreview video = new VideoPreview { card = new TaskCard { job = task, preview = preview, owner = this }, media = media }; media.Loaded += video.ShowVideoOutput; media.Unloaded += video.HideVideoOutput;
                    preview.Child = media;
                }
                stack.Children.Add(preview);
                string prompt = Data.Text(node, "prompt").Replace("\n", " ");
                // Newlines become spaces and only the first 80 characters are kept, in a block two
                // lines high. A 200-character prompt therefore shows characters 0 to 79.
                stack.Children.Add(new TextBlock { Text = prompt == "" ? "尚未填写提示词" : prompt.Substring(0, Math.Min(80, prompt.Length)), TextWrapping = TextWrapping.Wrap, Height = 42, Foreground = Brushes.LightGray });
                if (task != null)
                {
                    // These seven states count as in flight. Cancel is enabled for them and for
                    // "attention", while resubmit is enabled only outside them, so "succeeded" or
                    // "failed" allow resubmit but not cancel.
                    bool inflight = new[] { "queued", "preparing", "uploading", "prepared", "submitting", "awaiting_confirmation", "running" }.Contains(state);
                    UniformGrid actions = new UniformGrid { Columns = 2, Margin = new Thickness(0,8,0,0) };
                    Button cancel = new Button { Content = "取消任务", FontSize = 10, Padding = new Thickness(4), MinHeight = 28, Margin = new Thickness(0,0,4,0), IsEnabled = inflight || state == "attention" };
                    cancel.Click += delegate { CancelVideo(node); };
                    Button resubmit = new Button { Content = "重新提交", FontSize = 10, Padding = new Thickness(4), MinHeight = 28, Margin = new Thickness(0), IsEnabled = !inflight };
                    resubmit.Click += delegate { SubmitVideo(node); };
                    actions.Children.Add(cancel); actions.Children.Add(resubmit); stack.Children.Add(actions);
                }
                stack.Children.Add(new TextBlock { Text = "点击定位到画布 →", FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0,12,0,0) });
                Border stackBorder = new Border { Child = stack, Background = new SolidColorBrush(Color.FromRgb(40,40,40)), CornerRadius = new CornerRadius(12) };
                // The Tag holds only the node id, wrapped in a dictionary, for code that handles
                // clicks on the list.
                tasks.Items.Add(new ListBoxItem { Content = stackBorder, Tag = Data.Obj("nodeId", Data.Text(node, "id")), Padding = new Thickness(0), Margin = new Thickness(0,4,0,8), Cursor = System.Windows.Input.Cursors.Hand });
            }
            // A zero count means no video nodes, so a single disabled hint item fills the list.
            if (number == 0) tasks.Items.Add(new ListBoxItem { Content = "还没有视频节点，返回创作画布添加视频后会显示在这里。", IsEnabled = false, Padding = new Thickness(16) });
        }

        /// <summary>
        /// Returns a bit mask of the 8-pixel border bands that the point falls in: 1 left, 2 right,
        /// 4 top, 8 bottom. The interior and any point outside give 0. In a 500x400 panel, (3, 3)
        /// gives 5 and (495, 200) gives 2.
        /// </summary>
        private int EditorEdge(Point point, Border panel)
        {
            int edges = 0;
            // A point outside the panel returns 0, so a drag that began elsewhere never starts a
            // resize.
            if (point.X < 0 || point.Y < 0 || point.X > panel.ActualWidth || point.Y > panel.ActualHeight) return 0;
            // Left wins over right through the else, so a panel narrower than 16 pixels still
            // reports only one horizontal edge.
            if (point.X < 8) edges |= 1; else if (point.X > panel.ActualWidth - 8) edges |= 2;
            if (point.Y < 8) edges |= 4; else if (point.Y > panel.ActualHeight - 8) edges |= 8;
            return edges;
        }

        /// <summary>
        /// Clamps the size to 420–1200 wide and 340–950 high and then places the panel again. A
        /// request of 1500x200 becomes 1200x340.
        /// </summary>
        public void ResizeFloatingEditor(double width, double height)
        {
            editorWidth = Math.Max(420, Math.Min(1200, width));
            editorHeight = Math.Max(340, Math.Min(950, height));
            PositionFloatingEditor();
        }

        /// <summary>
        /// Sets up moving by the grip strip and resizing by the panel's border bands. Both use
        /// mouse capture and clear their flags when capture is lost.
        /// </summary>
        private void SetupFloatingEditorDrag()
        {
            // Scaling from the top-left origin keeps the panel's Margin as its visible top-left
            // corner at any zoom.
            Border panel = Find<Border>("InspectorPanel"); panel.RenderTransform = editorScale; panel.RenderTransformOrigin = new Point(0, 0);
            DockPanel grip = Find<DockPanel>("EditorGrip");
            ((Panel)grip.Parent).Children.Remove(grip);
            DockPanel host = (DockPanel)panel.Child;
            // The grip goes to index 1 of the panel's DockPanel, docked to the top. The handle
            // goes to index 0 inside the grip, so it is docked on the right before the grip's
            // other children take their space.
            DockPanel.SetDock(grip, Dock.Top); host.Children.Insert(1, grip);
            grip.MinHeight = 24;
            TextBlock handle = new TextBlock { Text = "⋮⋮", Foreground = new SolidColorBrush(Color.FromRgb(125,125,125)), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,0,2,0) };
            DockPanel.SetDock(handle, Dock.Right); grip.Children.Insert(0, handle);
            // Positions are read relative to CanvasHost, so drag deltas are in screen pixels.
            // MoveFloatingEditor converts them to canvas units.
            grip.MouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
            {
                draggingEditor = true; editorDragPoint = args.GetPosition(Find<Grid>("CanvasHost")); grip.CaptureMouse(); args.Handled = true;
            };
            grip.MouseMove += delegate(object sender, System.Windows.Input.MouseEventArgs args)
            {
                if (!draggingEditor || args.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
                // The anchor moves to the current point after each step, so every delta is
                // measured from the previous mouse event rather than from where the drag began.
                Point point = args.GetPosition(Find<Grid>("CanvasHost")); MoveFloatingEditor(point - editorDragPoint); editorDragPoint = point; args.Handled = true;
            };
            grip.MouseLeftButtonUp += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
            {
                draggingEditor = false; grip.ReleaseMouseCapture(); args.Handled = true;
            };
            grip.LostMouseCapture += delegate(object sender, System.Windows.Input.MouseEventArgs args) { draggingEditor = false; };
            // The tunnelling handler sees the press before the panel's children, so a press in a
            // border band starts a resize instead of reaching a control.
            panel.PreviewMouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
            {
                editorResizeEdges = EditorEdge(args.GetPosition(panel), panel);
                if (editorResizeEdges != 0) { panel.CaptureMouse(); args.Handled = true; }
            };
            panel.PreviewMouseMove += delegate(object sender, System.Windows.Input.MouseEventArgs args)
            {
                // The cursor follows the hovered edge: only left or right gives SizeWE and only
                // top or bottom gives SizeNS. Masks 6 (top-right) and 9 (bottom-left) give
                // SizeNESW, and 5 or 10 give SizeNWSE.
                int edge = EditorEdge(args.GetPosition(panel), panel); Cursor = edge == 0 ? System.Windows.Input.Cursors.Arrow : (edge & 12) == 0 ? System.Windows.Input.Cursors.SizeWE : (edge & 3) == 0 ? System.Windows.Input.Cursors.SizeNS : edge == 6 || edge == 9 ? System.Windows.Input.Cursors.SizeNESW : System.Windows.Input.Cursors.SizeNWSE;
                if (editorResizeEdges == 0 || args.LeftButton != System.Windows.Input.MouseButtonState.Pressed || Surface == null) return;
                // A left-edge drag keeps the right side fixed. With width 600, offset 0 and
                // pointer X at -20, right is 600, the new width is 620, and the offset becomes
                // -20.
                if ((editorResizeEdges & 1) != 0) { double right = editorOffsetX + editorWidth; ResizeFloatingEditor(editorWidth - args.GetPosition(panel).X, editorHeight); editorOffsetX = right - editorWidth; }
                // Right and bottom drags set the size straight from the pointer position. The
                // clamp and reposition happen in the call below.
                if ((editorResizeEdges & 2) != 0) editorWidth = args.GetPosition(panel).X;
                if ((editorResizeEdges & 4) != 0) { double bottom = editorOffsetY + editorHeight; ResizeFloatingEditor(editorWidth, editorHeight - args.GetPosition(panel).Y); editorOffsetY = bottom - editorHeight; }
                if ((editorResizeEdges & 8) != 0) editorHeight = args.GetPosition(panel).Y;
                ResizeFloatingEditor(editorWidth, editorHeight); args.Handled = true;
            };
            panel.PreviewMouseLeftButtonUp += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
            {
                if (editorResizeEdges != 0) { editorResizeEdges = 0; panel.ReleaseMouseCapture(); args.Handled = true; }
            };
            panel.LostMouseCapture += delegate(object sender, System.Windows.Input.MouseEventArgs args) { editorResizeEdges = 0; };
            panel.MouseLeave += delegate(object sender, System.Windows.Input.MouseEventArgs args) { Cursor = System.Windows.Input.Cursors.Arrow; };
        }

        /// <summary>
        /// Dividing by the zoom converts screen pixels to canvas units. At zoom 2, a 40-pixel drag
        /// moves the offset by 20.
        /// </summary>
        public void MoveFloatingEditor(Vector delta)
        {
            if (Surface == null) return;
            editorOffsetX += delta.X / Surface.Zoom;
            editorOffsetY += delta.Y / Surface.Zoom;
            PositionFloatingEditor();
        }

        /// <summary>
        /// Anchors the panel below the selected node and converts canvas units to screen units with
        /// the current zoom and pan.
        /// </summary>
        public void PositionFloatingEditor()
        {
            if (Surface == null || Selected == null) return;
            Border panel = Find<Border>("InspectorPanel");
            if (panel.Visibility != Visibility.Visible) return;
            double zoom = Surface.Zoom;
            editorScale.ScaleX = zoom; editorScale.ScaleY = zoom;
            panel.Width = editorWidth; panel.Height = editorHeight;
            // With node x 100, offset 0, zoom 1.5 and PanX 20, the left margin is 170.
            double left = ((Data.Num(Selected, "x", 0) + editorOffsetX) * zoom) + Surface.PanX;
            // The top is the node's bottom edge plus a 58-unit gap plus the user's vertical
            // offset.
            double top = ((Data.Num(Selected, "y", 0) + Surface.HeightOf(Selected) + 58 + editorOffsetY) * zoom) + Surface.PanY;
            var margin = new Thickness(left, top, 0, 0);
            // The margin is only set when it differs, so an unchanged position does not reassign
            // it.
            if (panel.Margin != margin) panel.Margin = margin;
        }

        /// <summary>
        /// Pans the canvas so the whole scaled panel fits, with 18 pixels to spare on the right and
        /// 76 at the bottom. The node's top then stays at least 12 pixels from the top edge.
        /// </summary>
        private void RevealFloatingEditor()
        {
            if (Surface == null || Selected == null || Find<Border>("InspectorPanel").Visibility != Visibility.Visible) return;
            PositionFloatingEditor();
            Border panel = Find<Border>("InspectorPanel");
            // The panel's on-screen width is Width times Zoom, because the render transform scales
            // it. At margin 900, width 500, zoom 1 and surface width 1200, the overflow is 218.
            double overflowX = panel.Margin.Left + (panel.Width * Surface.Zoom) + 18 - Surface.ActualWidth;
            double overflowY = panel.Margin.Top + (panel.Height * Surface.Zoom) + 76 - Surface.ActualHeight;
            if (overflowX > 0) Surface.PanX -= overflowX;
            if (overflowY > 0) Surface.PanY -= overflowY;
            double nodeY = (Data.Num(Selected, "y", 0) * Surface.Zoom) + Surface.PanY;
            // This runs after the bottom overflow check, so on a short surface keeping the node in
            // view wins over showing the panel's bottom.
            if (nodeY < 12) Surface.PanY += 12 - nodeY;
            // The pan may have changed, so the margin is computed again.
            PositionFloatingEditor();
        }

        /// <summary>
        /// Makes n the only selected node, shows or hides the editor for it, and fills every editor
        /// control from the node's fields.
        /// </summary>
        public void Select(Dictionary<string, object> n)
        {
            Surface.SelectedIds.Clear();
            if (n != null) Surface.SelectedIds.Add(Data.Text(n, "id"));
            // Offsets reset only when the selection changes to a different node, so selecting the
            // same node again keeps where the user dragged the editor.
            if (!object.ReferenceEquals(Selected, n)) { editorOffsetX = 0; editorOffsetY = 0; }
            // Video nodes always show the editor. An image node shows it when it is flagged as a
            // generation node, has neither an asset nor an image, names an image model, or has any
            // job in State whose nodeId matches its id.
            bool show = n != null && (Data.Text(n, "type") == "video" || Data.Text(n, "type") == "image" && (((Data.Get(n, "generationNode", null) is bool) && (bool)Data.Get(n, "generationNode", null)) || Data.Text(n, "assetId") == "" && Data.Text(n, "image") == "" || Data.Text(n, "imageModel") != "" || Data.Items(Data.Get(State, "jobs", null)).Any(delegate(Dictionary<string, object> a) { return Data.Text(a, "nodeId") == Data.Text(n, "id"); })));
            Find<Border>("InspectorPanel").Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            ((ColumnDefinition)((FrameworkElement)Content).FindName("InspectorColumn")).Width = new GridLength(0);
            // Any open mention popup is closed because it belongs to the previous node's prompt.
            if (mentionPopup != null) mentionPopup.IsOpen = false;
            // Selected changes here, before the reference list and the editor reveal below, which
            // both read it.
            Selected = n;
            bool image = Data.Text(n, "type") == "image";
            Find<TextBlock>("GenerationTitle").Text = image ? "图片生成" : "视频生成";
            Find<StackPanel>("DurationGroup").Visibility = image ? Visibility.Collapsed : Visibility.Visible;
            ((ColumnDefinition)((FrameworkElement)Content).FindName("DurationColumn")).Width = new GridLength(image ? 0 : 80);
            Find<StackPanel>("ReferenceSettings").Visibility = Visibility.Visible;
            Find<TextBlock>("PromptLabel").Text = image ? "图片描述" : "视频提示词";
            // The updating flag stays set while the controls are filled from the node and is
            // cleared before the references are rebuilt.
            updating = true;
            Find<ComboBox>("EntryMode").Visibility = Data.Text(n, "type") == "video" ? Visibility.Visible : Visibility.Collapsed;
            // Entry mode "video" maps to index 2 and "creation" to index 0. Any other value,
            // including the default "chat", maps to index 1.
            Find<ComboBox>("EntryMode").SelectedIndex = Data.Text(n, "entryMode", "chat") == "video" ? 2 : Data.Text(n, "entryMode", "chat") == "creation" ? 0 : 1;
            name.Visibility = n != null && Data.Text(n, "type") == "image" ? Visibility.Visible : Visibility.Collapsed;
            // The sibling just before the name box in its panel takes the same visibility as the
            // box.
            if (VisualTreeHelper.GetParent(name) is Panel parent)
            {
                int index = parent.Children.IndexOf(name) - 1;
                if (index >= 0) parent.Children[index].Visibility = name.Visibility;
            }
            // A video heading uses the node's position among video nodes plus one, the same
            // numbering as the task cards.
            heading.Text = n == null ? "选择一个节点" : Data.Text(n, "type") == "video" ? "视频 " + (Nodes.Where(a => Data.Text(a, "type") == "video").ToList().IndexOf(n) + 1) : Data.Text(n, "refName", Data.Text(n, "type") == "text" ? "文本提示" : "图片素材");
            prompt.Text = Data.Text(n, "prompt"); name.Text = Data.Text(n, "refName"); duration.Text = Data.Text(n, "duration", "15");
            Find<ComboBox>("AspectRatio").SelectedItem = Data.Text(n, "aspectRatio", "16:9");
            Find<StackPanel>("RatioGroup").Visibility = Data.Text(n, "type") == "video" ? Visibility.Visible : Visibility.Collapsed;
            model.Items.Clear();
            // Image nodes read "imageModels" and other nodes read "models". If State has no list,
            // a single default entry is used, and that same text is the fallback selection below.
            object models = Data.Get(State, n != null && Data.Text(n, "type") == "image" ? "imageModels" : "models", null);
            if (models == null) models = new object[] { "网页当前模型" };
            foreach (object m in (System.Collections.IEnumerable)models) model.Items.Add(Data.S(m));
            model.SelectedItem = Data.Text(n, n != null && Data.Text(n, "type") == "image" ? "imageModel" : "model", "网页当前模型");
            modes.SelectedIndex = Data.Text(n, "referenceMode") == "mention" ? 1 : 0;
            updating = false; RefreshReferences();
            player.Stop(); player.Visibility = Visibility.Collapsed; UpdateTask();
            RevealFloatingEditor();
            Find<Border>("InspectorPanel").UpdateLayout();
            Surface.InvalidateVisual();
        }

        /// <summary>
        /// Collects the image nodes connected by an edge into Selected and orders them by slot
        /// number, writing any missing or clashing slot back to the node.
        /// </summary>
        private List<Dictionary<string, object>> References()
        {
            if (Selected == null) return new List<Dictionary<string, object>>();
            var edges = Edges.FindAll(e => Data.Text(e, "to") == Data.Text(Selected, "id"));
            var source = new List<Dictionary<string, object>>();
            // Edges whose source is not an image node, or matches no node, are skipped.
            foreach (var e in edges) { Dictionary<string, object> image = Nodes.FirstOrDefault(n => Data.Text(n, "id") == Data.Text(e, "from")); if (image != null && Data.Text(image, "type") == "image") source.Add(image); }
            Dictionary<string, object> slots = Data.D(Data.Get(Selected, "referenceSlots", null));
            var used = new HashSet<int>();
            foreach (Dictionary<string, object> image in source)
            {
                int position = (int)Data.Num(slots, Data.Text(image, "id"), 0);
                // A slot that is missing, zero or already used gets the smallest free positive
                // number. With stored slots {A:2, B:2, C:0} in edge order A, B, C, B gets 1 and C
                // gets 3.
                if (position <= 0 || used.Contains(position)) { position = 1; while (used.Contains(position)) position++; slots[Data.Text(image, "id")] = position; }
                used.Add(position);
            }
            // Storing the dictionary back makes the repaired numbering part of the node's data on
            // every call.
            Selected["referenceSlots"] = slots;
            // With the example above, the result order is B(1), A(2), C(3).
            return source.OrderBy(delegate(Dictionary<string, object> image) { return Data.Num(slots, Data.Text(image, "id"), 0); }).ToList();
        }

        public void RefreshReferencePictures()
        {
            RefreshReferences();
        }

        /// <summary>
        /// Rebuilds the reference strip in slot order, labelling each entry with its slot number.
        /// </summary>
        private void RefreshReferences()
        {
            referenceList.Items.Clear(); Dictionary<string, object> slots = Data.D(Data.Get(Selected, "referenceSlots", null));
            foreach (Dictionary<string, object> image in References())
            {
                slots = Data.D(Data.Get(Selected, "referenceSlots", null));
                StackPanel panel = new StackPanel { Width = 64 };
                BitmapSource source;
                // A thumbnail is shown only when the surface already has a bitmap cached under the
                // node's image key. Otherwise only the label appears.
                if (Surface != null && Surface.Pictures.TryGetValue(Data.Text(image, "image"), out source)) panel.Children.Add(new Image { Source = source, Height = 38, Stretch = Stretch.Uniform });
                panel.Children.Add(new TextBlock { Text = "图片" + Data.S(Data.Get(slots, Data.Text(image, "id"), null)), FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,3,0,0) });
                // The Tag holds the node dictionary itself, which RefSelection returns and
                // MoveReference looks up by reference.
                referenceList.Items.Add(new ListBoxItem { Content = panel, Tag = image, Padding = new Thickness(4), ToolTip = Data.Text(image, "refName", "参考图") });
            }
        }

        private Dictionary<string, object> RefSelection()
        {
            return referenceList.SelectedItem == null ? null : Data.D(((ListBoxItem)referenceList.SelectedItem).Tag);
        }

        /// <summary>
        /// Swaps the slot numbers of the selected reference and its neighbour delta places away in
        /// slot order, so -1 moves it one place earlier.
        /// </summary>
        private void MoveReference(int delta)
        {
            Dictionary<string, object> selected = RefSelection(); if (selected == null) return;
            // A move past either end of the list does nothing and records no undo step.
            var refs = References(); int index = refs.IndexOf(selected), next = index + delta; if (next < 0 || next >= refs.Count) return;
            PushUndo(); Dictionary<string, object> slots = Data.D(Data.Get(Selected, "referenceSlots", null));
            // Only the two slot values are exchanged. The edges and node list are left as they
            // are, and the ordering in References() gives the new sequence.
            var a = Data.Text(selected, "id"); var b = Data.Text(refs[next], "id"); var value = slots[a]; slots[a] = slots[b]; slots[b] = value;
            // Rebuilding clears the list, so the selection is set again on the moved item's new
            // index.
            MarkDirty(); RefreshReferences(); referenceList.SelectedIndex = next;
        }

        /// <summary>
        /// Builds the popup of mention options above the prompt box and routes mouse and keyboard
        /// input from the prompt into it.
        /// </summary>
        private void SetupMentionPicker()
        {
            mentionOptions = new ListBox { MaxHeight = 230, Width = 290, BorderThickness = new Thickness(0), Background = new SolidColorBrush(Color.FromRgb(38,38,38)) };
            // StaysOpen is false, so a click outside the popup closes it.
            mentionPopup = new Popup { PlacementTarget = prompt, Placement = System.Windows.Controls.Primitives.PlacementMode.Top, AllowsTransparency = true, StaysOpen = false, Child = new Border { Background = new SolidColorBrush(Color.FromRgb(38,38,38)), BorderBrush = new SolidColorBrush(Color.FromRgb(108,108,108)), BorderThickness = new Thickness(0.6), CornerRadius = new CornerRadius(12), Padding = new Thickness(7), Child = mentionOptions } };
            mentionOptions.PreviewMouseLeftButtonUp += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
            {
                // The clicked element is mapped to its containing ListBoxItem, so a click on any
                // part of an option accepts that option.
                var item = ItemsControl.ContainerFromElement(mentionOptions, args.OriginalSource as DependencyObject) as ListBoxItem;
                if (item != null) { mentionOptions.SelectedItem = item; AcceptMention(); args.Handled = true; }
            };
            prompt.SelectionChanged += delegate(object sender, RoutedEventArgs args) { UpdateMentionPicker(); };
            // Handling keys in the preview phase keeps Return, Tab and the arrow keys from
            // reaching the text box while the popup is open.
            prompt.PreviewKeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs args)
            {
                if (!mentionPopup.IsOpen) return;
                if (args.Key == System.Windows.Input.Key.Escape) { mentionPopup.IsOpen = false; args.Handled = true; }
                else if (args.Key == System.Windows.Input.Key.Down || args.Key == System.Windows.Input.Key.Up)
                {
                    int count = mentionOptions.Items.Count;
                    // Up and Down wrap around. With 3 options, Up from index 0 gives (0 - 1 + 3) %
                    // 3 = 2, and Down with nothing selected (-1) gives index 0.
                    if (count > 0) mentionOptions.SelectedIndex = (mentionOptions.SelectedIndex + (args.Key == System.Windows.Input.Key.Down ? 1 : -1) + count) % count;
                    args.Handled = true;
                }
                else if (args.Key == System.Windows.Input.Key.Return || args.Key == System.Windows.Input.Key.Tab) { AcceptMention(); args.Handled = true; }
            };
        }
    }
}
