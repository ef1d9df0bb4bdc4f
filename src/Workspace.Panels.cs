/*
 * Builds and refreshes the workspace's side panels from server state, and keeps the user's account
 * choice in a per-user local file. LoadState fetches State from Client and takes a JSON copy of
 * its materials into Materials. It then rebuilds the account cards and material list, repopulates
 * the project box and, when asked, fetches that project's board and hands it to LoadBoard.
 * Material cards support inline rename, category change, removal and drag onto the canvas, and
 * dropped files are imported. The shared updating flag is raised while lists and boxes are
 * repopulated and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace WelveBex
{
    public partial class Workspace : Window
    {
        /// <summary>
        /// Keeps only the letters and digits of the user id, so "a.b@c-1" becomes "abc1" and the
        /// file is account-choice-abc1.txt under LocalApplicationData\WelveBex; ids that differ
        /// only in punctuation share one file.
        /// </summary>
        private string AccountChoicePath()
        {
            string user = new string(Client.UserId.ToCharArray().Where(char.IsLetterOrDigit).ToArray());
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveBex", "account-choice-" + user + ".txt");
        }
        /// <summary>
        /// Returns the trimmed file text, or an empty string when the file is missing or any read
        /// error occurs.
        /// </summary>
        public string ReadAccountChoice()
        {
            try{return System.IO.File.Exists(AccountChoicePath())?System.IO.File.ReadAllText(AccountChoicePath()).Trim():"";}catch{return "";}
        }
        /// <summary>
        /// Creates the folder first because WriteAllText will not; write errors propagate to the
        /// caller.
        /// </summary>
        private void WriteAccountChoice(string value)
        {
            string path=AccountChoicePath();
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path,value);
        }
        /// <summary>
        /// First applies auto-switch jobs: only jobs whose autoSwitched is a real bool true and
        /// whose createdAt is at or after accountSessionStarted, oldest first, so the newest
        /// qualifying job decides the final accountId. Then the header label and status dot are
        /// redrawn for that account.
        /// </summary>
        public void RefreshCurrentAccount()
        {
            foreach(var job in Data.Items(Data.Get(State,"jobs",null)).Where(item=>Data.Get(item,"autoSwitched",null) is bool && (bool)Data.Get(item,"autoSwitched",null) && Data.Num(item,"createdAt",0)>=accountSessionStarted).OrderBy(item=>Data.Num(item,"createdAt",0)))
            {
                // HashSet.Add returns false for an id already seen, so each job switches the
                // account at most once per session even though this runs on every refresh.
                if(!observedAutoSwitches.Add(Data.Text(job,"id","")))continue;
                string next=Data.Text(job,"accountId","");
                // A job pointing at an account no longer in the list is skipped, leaving accountId
                // unchanged.
                if(!Data.Items(Data.Get(State,"accounts",null)).Any(item=>Data.Text(item,"id","")==next))continue;
                accountId=next;
                // Persisting the choice is best effort; a failed write does not stop the switch.
                try{WriteAccountChoice(accountId);}catch{}
                // Started without awaiting, so the label below is updated before account
                // preparation finishes.
                _= PrepareSelectedAccount(next);
            }
            var displayLabel=this.Find<TextBlock>("CurrentAccountLabel");
            var displayDot=this.Find<System.Windows.Shapes.Ellipse>("CurrentAccountDot");
            var current=Data.Items(Data.Get(State,"accounts",null)).FirstOrDefault(item=>Data.Text(item,"id","")==accountId);
            // Name falls back from cyraroName to name to the default label; with no matching
            // account the label reads "no account selected".
            string currentName=current==null?"未选择账号":Data.Text(current,"cyraroName",Data.Text(current,"name","豆包账号"));
            if(string.IsNullOrWhiteSpace(currentName))currentName="豆包账号";
            displayLabel.Text="当前选择账号："+currentName;
            displayLabel.ToolTip=displayLabel.Text;
            string webStatus=Data.Text(current,"webStatus","");
            // Green for logged_in, amber for waiting_login, grey for any other status; the same
            // mapping is used on the account cards.
            displayDot.Fill=new System.Windows.Media.SolidColorBrush(webStatus=="logged_in"?System.Windows.Media.Color.FromRgb(143,191,139):webStatus=="waiting_login"?System.Windows.Media.Color.FromRgb(215,186,115):System.Windows.Media.Color.FromRgb(145,145,145));
            displayDot.ToolTip=current==null?"未选择账号":AccountStatus(webStatus);
        }
        /// <summary>
        /// Calls RefreshCurrentAccount before the rebuild, because an auto-switch may change
        /// accountId, and again after it, because the rebuild may pick a different account. The
        /// rebuild is skipped when the serialized account list plus accountId matches the last
        /// signature.
        /// </summary>
        public void RefreshAccountCards() {
            RefreshCurrentAccount();
            // The previous updating value is saved and restored rather than cleared, so a caller
            // that already raised the flag keeps it raised.
            bool wasUpdating=updating; updating=true;
            var accountList=Data.Items(Data.Get(State,"accounts",null));
            string signature=Data.Json.Serialize(accountList)+accountId;
            if(signature==accountCardsSignature){updating=wasUpdating;return;}
            accounts.Items.Clear();
            foreach(var account in accountList){
                var stack=new StackPanel();
                stack.Children.Add(new TextBlock{Text=Data.Text(account,"cyraroName",Data.Text(account,"name","豆包账号")),FontSize=13,FontWeight=System.Windows.FontWeights.SemiBold,TextWrapping=System.Windows.TextWrapping.Wrap});
                string status=Data.Text(account,"webStatus","");
                var stateRow=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new System.Windows.Thickness(0,10,0,4)};
                stateRow.Children.Add(new System.Windows.Shapes.Ellipse{Width=7,Height=7,Margin=new System.Windows.Thickness(0,0,8,0),Fill=new System.Windows.Media.SolidColorBrush(status=="logged_in"?System.Windows.Media.Color.FromRgb(143,191,139):status=="waiting_login"?System.Windows.Media.Color.FromRgb(215,186,115):System.Windows.Media.Color.FromRgb(145,145,145))});
                stateRow.Children.Add(new TextBlock{Text=AccountStatus(status),Foreground=System.Windows.Media.Brushes.LightGray,FontSize=11});
                stack.Children.Add(stateRow);
                stack.Children.Add(new TextBlock{Text="点击选择此账号",FontSize=10,Foreground=System.Windows.Media.Brushes.Gray,Margin=new System.Windows.Thickness(0,7,0,0)});
                // Tag carries the account id, which the selection fallback below reads back.
                var item=new ListBoxItem{Content=stack,Tag=Data.Text(account,"id",""),Cursor=System.Windows.Input.Cursors.Hand}; accounts.Items.Add(item); if(Data.Text(account,"id","")==accountId) accounts.SelectedItem=item;
            }
            // If accountId matched no card, the first card is selected and becomes the account,
            // e.g. accountId "x" with accounts [a, b] becomes a.
            if(accounts.SelectedItem==null && accounts.Items.Count>0){accounts.SelectedIndex=0;accountId=Data.S(((ListBoxItem)accounts.SelectedItem).Tag);}
            // An empty account list clears the choice.
            if(accounts.Items.Count==0) accountId="";
            // The signature is recomputed after accountId may have changed, so an unchanged list
            // on the next call takes the early return.
            accountCardsSignature=Data.Json.Serialize(accountList)+accountId;
            updating=wasUpdating; RefreshCurrentAccount();
        }
        public async Task LoadState(bool loadBoard=true)
        {
            // Materials are round-tripped through JSON, so Materials holds new dictionaries and
            // edits to them do not touch State. The user label falls back from cyraroName to
            // cyraroUserId to "not logged in".
            State=await Client.State(); Dictionary<string,object> materials=Data.Get(State,"materials",null) as Dictionary<string,object>; if(materials!=null) materials=Data.Json.Deserialize<Dictionary<string,object>>(Data.Json.Serialize(materials));Materials=materials==null?new List<Dictionary<string,object>>():Data.Items(Data.Get(materials,"refs",null));user.Text=Data.Get(State["pool"],"cyraroName",Data.Get(State["pool"],"cyraroUserId","未登录"))+" 的星空";
            RefreshAccountCards();
            RefreshLists();
            var loadedProjects=Data.Items(State["projects"]);
            // The previously selected project is kept by matching its id against the reloaded
            // list; if it is gone or nothing was selected, the first project is used.
            if(loadedProjects.Count>0){Dictionary<string,object> selectedProject=loadedProjects.FirstOrDefault(item=>Data.Text(item,"id","")==((projects.SelectedItem==null)?"":Data.S(((ComboBoxItem)projects.SelectedItem).Tag)));if(selectedProject==null)selectedProject=loadedProjects[0];
            updating=true;
            projects.Items.Clear();
            foreach(var project in loadedProjects)
            {
                projects.Items.Add(new ComboBoxItem{Content=Data.Text(project,"name",""),Tag=Data.Text(project,"id","")});
            }
            foreach(ComboBoxItem item in projects.Items)
            {
                if(Data.Text(selectedProject,"id","")==Data.S(item.Tag))
                {
                    projects.SelectedItem=item;
                    break;
                }
            }
            projects.IsEnabled=true;
            this.Find<Border>("ProjectMenu").Visibility=Visibility.Visible;
            updating=false;
            if(loadBoard)
            {
                // "proj-1" is only used if the selected project has no id.
                Board=await Client.Board(Data.Text(selectedProject,"id","proj-1"));
                LoadBoard();
            }
            }
            else
            {
                // With no projects, the project menu and strips are hidden, the columns are
                // resized and only the history panel stays visible; tasks are cleared.
                projects.ItemsSource=null;projects.IsEnabled=false;this.Find<Border>("ProjectMenu").Visibility=Visibility.Collapsed;updating=true;this.Find<Button>("ReopenMaterials").Visibility=Visibility.Collapsed;((ColumnDefinition)((FrameworkElement)Content).FindName("MaterialColumn")).Width=new GridLength(540);((ColumnDefinition)((FrameworkElement)Content).FindName("SidebarWidth")).Width=new GridLength(48);this.Find<Border>("MaterialPanel").Visibility=Visibility.Collapsed;this.Find<Grid>("MaterialContent").Visibility=Visibility.Collapsed;this.Find<Border>("ProjectStrip").Visibility=Visibility.Collapsed;this.Find<Border>("AccountStrip").Visibility=Visibility.Collapsed;this.Find<Border>("HistoryPanel").Visibility=Visibility.Visible;updating=false;ClearTasks();
            }
        }

        /// <summary>
        /// The undo stack is cleared because its entries belong to the previous board. The view
        /// defaults to zoom 0.7 and pan (50, 50) when the board has none, and dirty is reset since
        /// nothing has been edited yet.
        /// </summary>
        private void LoadBoard()
        {
            undo.Clear();
            Nodes=Data.Items(Data.Get(Board,"nodes",null));
            Edges=Data.Items(Data.Get(Board,"edges",null));
            object view=Data.Get(Board,"view",null);
            Surface.Zoom=Data.Num(view,"z",0.7);
            Surface.PanX=Data.Num(view,"x",50);
            Surface.PanY=Data.Num(view,"y",50);
            dirty=false;
            RefreshLists();
            // Reselects the node with the same id as the old selection if it exists on the new
            // board, otherwise the first video node, otherwise null.
            Dictionary<string,object> active=Nodes.FirstOrDefault(n=>Data.Text(n,"id","")==Data.Text(Selected,"id",""));
            if(active==null)active=Nodes.FirstOrDefault(n=>Data.Text(n,"type","")=="video");
            Select(active);
            Surface.InvalidateVisual();
            // Picture loading is started without waiting, so cards and nodes may first render
            // without their images.
            _= Surface.LoadPictures();
        }

        /// <summary>
        /// The card is a two-row grid: a 22 px top row holding the remove button, aligned right,
        /// and below it a 124 px image, or a grey placeholder when no picture is cached, followed
        /// by the name editor and category box.
        /// </summary>
        private object ResourcePreview(Dictionary<string,object> material)
        {
            var panel=new StackPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch};
            var textPanel=new StackPanel{Margin=new System.Windows.Thickness(0,5,0,0)};
            System.Windows.Media.Imaging.BitmapSource source;
            if(Surface.Pictures.TryGetValue(Data.Text(material,"image",""),out source))panel.Children.Add(new System.Windows.Controls.Image{Source=source,Height=124,Stretch=System.Windows.Media.Stretch.Uniform,HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch,Margin=new System.Windows.Thickness(0)});
            else panel.Children.Add(new Border{Height=124,Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40,40,40)),Margin=new System.Windows.Thickness(0)});
            var nameEditor=new TextBox{Text=Data.Text(material,"refName","素材"),FontSize=10,Height=24,Padding=new System.Windows.Thickness(4,3,4,3),Margin=new System.Windows.Thickness(0),BorderThickness=new System.Windows.Thickness(0),ToolTip="点击修改素材名称，Enter 保存，Esc 取消"};
            nameEditor.PreviewMouseDown += delegate {nameEditor.Focus();nameEditor.SelectAll();};
            // Leaving the box commits the rename; RenameMaterial ignores empty or unchanged names.
            nameEditor.LostKeyboardFocus += delegate {_=RenameMaterial(material,nameEditor.Text);};
            // Enter moves focus to the canvas, which fires LostKeyboardFocus and commits. Escape
            // restores the stored name first, so the commit that follows sees no change.
            nameEditor.KeyDown += delegate(object s,System.Windows.Input.KeyEventArgs k){if(k.Key==System.Windows.Input.Key.Enter)Surface.Focus();if(k.Key==System.Windows.Input.Key.Escape){nameEditor.Text=Data.Text(material,"refName","素材");Surface.Focus();}};
            textPanel.Children.Add(nameEditor);
            var category=new ComboBox{Height=32,Margin=new System.Windows.Thickness(0,3,0,0),Padding=new System.Windows.Thickness(4,2,4,2),FontSize=10,ToolTip="选择素材分类：人物、场景或道具"};
            foreach(string item in new[]{"未分类","人物","场景","道具"})category.Items.Add(item);
            // Set before the handler is attached, so showing the stored value does not trigger a
            // save; a stored category not among the four leaves the box empty.
            category.SelectedItem=Data.Text(material,"category","未分类");
            // A cleared selection stores "未分类" (uncategorized). RefreshLists rebuilds every card,
            // including this one.
            category.SelectionChanged+=delegate(object sender,SelectionChangedEventArgs events){material["category"]=category.SelectedItem??"未分类";RefreshLists();_=SaveMaterials();};
            textPanel.Children.Add(category);
            panel.Children.Add(textPanel);
            var root=new Grid();
            root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(22)});
            root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            Grid.SetRow(panel,1);
            root.Children.Add(panel);
            var remove=new Button{Content="×",Width=22,Height=22,MinHeight=22,Padding=new System.Windows.Thickness(0),Margin=new System.Windows.Thickness(0),HorizontalAlignment=System.Windows.HorizontalAlignment.Right,VerticalAlignment=System.Windows.VerticalAlignment.Top,ToolTip="从素材库移除，保留画布图片",Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(48,48,48))};
            remove.Click+=delegate{_=RemoveMaterial(material);};
            root.Children.Add(remove);
            return root;
        }
        /// <summary>
        /// Depth-first, pre-order search that returns the first visual descendant of type T, or
        /// null.
        /// </summary>
        private static T Descendant<T>(System.Windows.DependencyObject root) where T:System.Windows.DependencyObject
        {
            if(root==null)return null;
            for(int index=0;index<System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);index++)
            {
                var child=System.Windows.Media.VisualTreeHelper.GetChild(root,index);
                var result=child as T??Descendant<T>(child);
                if(result!=null)return result;
            }
            return null;
        }
        /// <summary>
        /// Smooth wheel scrolling for the material list. The wheel sets a target offset, and a 16
        /// ms timer moves the scroll bar 22% of the remaining distance per tick, snapping and
        /// stopping once within 1 unit. Example: value 0, Delta −120 gives target 50.4; the first
        /// tick moves to about 11.1.
        /// </summary>
        private void ConfigureMaterialScroll()
        {
            var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(16)};
            double target=0;
            System.Windows.Controls.Primitives.ScrollBar scroll=null;
            timer.Tick+=delegate
            {
                // The scroll bar is looked up lazily because the list's template may not exist
                // when this is configured; if none is found the timer stops.
                if(scroll==null)scroll=Descendant<System.Windows.Controls.Primitives.ScrollBar>(System.Windows.Media.VisualTreeHelper.GetChild(resources,0));
                if(scroll==null){timer.Stop();return;}
                double difference=target-scroll.Value;
                if(Math.Abs(difference)<1){scroll.Value=target;timer.Stop();return;}
                scroll.Value+=difference*0.22;
            };
            resources.PreviewMouseWheel+=new System.Windows.Input.MouseWheelEventHandler(delegate(object sender,System.Windows.Input.MouseWheelEventArgs scrollEvents)
            {
                if(scroll==null)scroll=Descendant<System.Windows.Controls.Primitives.ScrollBar>(System.Windows.Media.VisualTreeHelper.GetChild(resources,0));
                if(scroll==null)return;
                scrollEvents.Handled=true;
                // While an animation runs, new wheel steps add onto the pending target, so fast
                // wheel turns accumulate instead of restarting from the current position.
                double startingTarget=timer.IsEnabled?target:scroll.Value;
                // Clamped to [0, Maximum] so the animation can always settle.
                target=Math.Max(0,Math.Min(scroll.Maximum,startingTarget-scrollEvents.Delta*0.42));
                timer.Start();
            });
            // Stops the timer when the window closes.
            Closed+=delegate{timer.Stop();};
        }
        /// <summary>
        /// Walks up from the hit element. Scroll bars, thumbs, buttons, text boxes, combo parts and
        /// the list's ScrollViewer veto a drag. Reaching a ListBoxItem first allows it, so only the
        /// card body starts a drag.
        /// </summary>
        public static bool IsMaterialDragSurface(System.Windows.DependencyObject source)
        {
            System.Windows.DependencyObject current=source;
            while(current!=null)
            {
                if(current is System.Windows.Controls.Primitives.ScrollBar || current is System.Windows.Controls.Primitives.Thumb || current is System.Windows.Controls.Primitives.ButtonBase || current is TextBox || current is ComboBox || current is ComboBoxItem || current is System.Windows.Controls.ScrollViewer)return false;
                if(current is ListBoxItem)return true;
                // Non-visual elements such as text runs have no visual parent, so the logical tree
                // is used for them and as a fallback when the visual parent is null.
                current=current is System.Windows.Media.Visual||current is System.Windows.Media.Media3D.Visual3D
                    ?System.Windows.Media.VisualTreeHelper.GetParent(current)??System.Windows.LogicalTreeHelper.GetParent(current)
                    :System.Windows.LogicalTreeHelper.GetParent(current);
            }
            return false;
        }
        /// <summary>
        /// DoDragDrop blocks until the drop ends. Meanwhile GiveFeedback moves a non-interactive
        /// popup with the cursor and updates the canvas drop marker. The finally block closes the
        /// popup, detaches the handler and clears the marker even if the drag throws.
        /// </summary>
        private void DragMaterial(Dictionary<string,object> material)
        {
            var feedback=new StackPanel{Width=110};
            System.Windows.Media.Imaging.BitmapSource preview;
            if(Surface.Pictures.TryGetValue(Data.Text(material,"image",""),out preview))feedback.Children.Add(new Image{Source=preview,Width=100,Height=82,Stretch=System.Windows.Media.Stretch.Uniform,Margin=new System.Windows.Thickness(0,0,0,6)});
            feedback.Children.Add(new TextBlock{Text=Data.Text(material,"refName","素材"),Foreground=System.Windows.Media.Brushes.White,FontSize=11,TextTrimming=System.Windows.TextTrimming.CharacterEllipsis});
            var popup=new System.Windows.Controls.Primitives.Popup{AllowsTransparency=true,IsHitTestVisible=false,Placement=System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint,Child=new Border{Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(245,38,38,38)),BorderBrush=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(182,182,182)),BorderThickness=new System.Windows.Thickness(.6),CornerRadius=new System.Windows.CornerRadius(12),Padding=new System.Windows.Thickness(12),Child=feedback}};
            // Popup and drop point use screen coordinates from the cursor. The popup sits 16 px
            // right of it and is raised by 18% of the card's height.
            System.Windows.GiveFeedbackEventHandler feedbackHandler=new System.Windows.GiveFeedbackEventHandler(delegate(object sender,System.Windows.GiveFeedbackEventArgs events){System.Drawing.Point cursor=System.Windows.Forms.Control.MousePosition;popup.HorizontalOffset=cursor.X+16;popup.VerticalOffset=cursor.Y-feedback.ActualHeight*.18;Surface.MaterialDropPoint=Surface.ScreenToWorldPoint(System.Windows.Forms.Control.MousePosition);Surface.InvalidateVisual();events.UseDefaultCursors=true;events.Handled=true;});
            resources.GiveFeedback+=feedbackHandler;
            popup.IsOpen=true;
            // The material travels as JSON under a custom data format, with Copy as the only
            // allowed effect.
            try{System.Windows.DragDrop.DoDragDrop(resources,new System.Windows.DataObject("InfiniteCanvasMaterial",Data.Json.Serialize(material)),System.Windows.DragDropEffects.Copy);}
            finally{popup.IsOpen=false;resources.GiveFeedback-=feedbackHandler;Surface.MaterialDropPoint=null;Surface.InvalidateVisual();}
        }
        /// <summary>
        /// Empty or unchanged names only refresh the list, which restores the card text. Otherwise
        /// the material is renamed, and every node with the same assetId is replaced by a copy
        /// carrying the new name. The board is then marked dirty and materials are saved.
        /// </summary>
        public async Task RenameMaterial(Dictionary<string,object> material,string value)
        {
            string next=(value??"").Trim();if(next==""){RefreshLists();return;}
            if(next==Data.Text(material,"refName","")){RefreshLists();return;}
            material["refName"]=next;for(int index=0;index<Nodes.Count;index++){var node=Nodes[index];if(Data.Text(node,"assetId","")==Data.Text(material,"assetId","")){var copy=new Dictionary<string,object>(node);copy["refName"]=next;Nodes[index]=copy;}}
            MarkDirty();RefreshLists();await SaveMaterials();
        }

        public static string[] DropFiles(System.Windows.IDataObject data)
        {
            try
            {
                if(data.GetDataPresent(System.Windows.DataFormats.FileDrop,true) && data.GetData(System.Windows.DataFormats.FileDrop,true) is string[] files)return files.Where(System.IO.File.Exists).ToArray();
                if(data.GetDataPresent(System.Windows.DataFormats.UnicodeText,true))return Data.S(data.GetData(System.Windows.DataFormats.UnicodeText,true)).Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(value=>value.Trim().Trim('"')).Select(value=>value.StartsWith("file://",StringComparison.OrdinalIgnoreCase)&&Uri.TryCreate(value,UriKind.Absolute,out Uri uri)?uri.LocalPath:value).Where(System.IO.File.Exists).ToArray();
            }
            catch{}
            return new string[0];
        }

        public async Task ImportDroppedLibrary(System.Windows.IDataObject data)
        {
            await ImportLibrary(DropFiles(data));
        }

        /// <summary>
        /// Without a point, the node lands at the world position of view point (80, 70). Only
        /// image, assetId, refName and category are copied from the material. PushUndo runs before
        /// the add, so undo removes the new node.
        /// </summary>
        public void PlaceMaterial(Dictionary<string,object> material,System.Windows.Point? point=null)
        {
            var at=point ?? Surface.World(new System.Windows.Point(80,70));
            var node=Data.Obj("id",Guid.NewGuid().ToString(),"type","image","generationNode",false,"x",at.X,"y",at.Y,"prompt","");
            foreach(string key in new[]{"image","assetId","refName","category"})if(material.ContainsKey(key))node[key]=material[key];
            PushUndo();
            Nodes.Add(node);
            // The current pan and zoom are written into the board so they are saved with it.
            Board["view"]=Data.Obj("x",Surface.PanX,"y",Surface.PanY,"z",Surface.Zoom);
            // LandingId and LandingAt mark the new node and the time it was placed.
            Surface.LandingId=Data.Text(node,"id","");Surface.LandingAt=DateTime.UtcNow;
            MarkDirty();RefreshLists();Select(node);Surface.InvalidateVisual();
        }

        private void ToggleBoxSelect()
        {
            // Flips box-select mode and updates the button shade, cursor and footer hint to match.
            Surface.BoxSelectMode=!Surface.BoxSelectMode;
            this.Find<Button>("DockSelect").Background=new System.Windows.Media.SolidColorBrush(Surface.BoxSelectMode?System.Windows.Media.Color.FromRgb(83,83,83):System.Windows.Media.Color.FromRgb(48,48,48));
            Surface.Cursor=Surface.BoxSelectMode?System.Windows.Input.Cursors.Cross:System.Windows.Input.Cursors.Arrow;
            this.Find<TextBlock>("Foot").Text=Surface.BoxSelectMode?"框选模式 · 在空白处拉框 · Esc返回平移":"左键拖动画布 · Shift＋左键框选";
        }

        private void HeaderSection(string section)
        {
            // Only "canvas" shows the materials, and each strip is visible only for its own
            // section name. An unknown name hides all four panels and highlights the workspace
            // button.
            materialsVisible=section=="canvas";
            this.Find<Button>("ReopenMaterials").Visibility=Visibility.Collapsed;
            this.Find<DockPanel>("WorkspaceBody").Visibility=Visibility.Visible;
            this.Find<Grid>("MaterialContent").Visibility=section=="canvas"?Visibility.Visible:Visibility.Collapsed;
            this.Find<Border>("HistoryPanel").Visibility=section=="history"?Visibility.Visible:Visibility.Collapsed;
            this.Find<Border>("ProjectStrip").Visibility=section=="projects"?Visibility.Visible:Visibility.Collapsed;
            this.Find<Border>("AccountStrip").Visibility=section=="accounts"?Visibility.Visible:Visibility.Collapsed;
            foreach(var name in new[]{"NavWorkspace","NavProjects","NavAccounts","NavHistory"}) this.Find<Button>(name).Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(35,35,35));
            // Every nav button is reset to the dark shade first, then the active one is lightened.
            this.Find<Button>(section=="projects"?"NavProjects":section=="accounts"?"NavAccounts":section=="history"?"NavHistory":"NavWorkspace").Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(58,58,58));
        }

        private void ProfileMenu()
        {
            var menu=new ContextMenu();
            menu.Items.Add(new MenuItem{Header=user.Text,IsEnabled=false});
            var exit=new MenuItem{Header="退出登录"};
            // Exit raises Click on the Logout button, so logging out runs through that button's
            // handlers.
            exit.Click+= delegate{this.Find<Button>("Logout").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));};
            menu.Items.Add(exit);
            menu.PlacementTarget=this.Find<Button>("Profile");
            menu.IsOpen=true;
        }

        /// <summary>
        /// Both columns are set to width 0 whatever the value of visible; only the content and the
        /// reopen button swap visibility.
        /// </summary>
        private void ToggleMaterials(bool visible)
        {
            materialsVisible=visible;
            ((ColumnDefinition)((FrameworkElement)Content).FindName("MaterialColumn")).Width=new GridLength(0);
            ((ColumnDefinition)((FrameworkElement)Content).FindName("SidebarWidth")).Width=new GridLength(0);
            this.Find<Border>("MaterialPanel").Visibility=Visibility.Visible;
            this.Find<Grid>("MaterialContent").Visibility=visible?Visibility.Visible:Visibility.Collapsed;
            this.Find<Button>("ReopenMaterials").Visibility=visible?Visibility.Collapsed:Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds the material list from Materials, keeping items whose refName contains the
        /// search text, ignoring case, and whose category matches resourceFilter unless the filter
        /// is "全部" (all). Materials without a category count as uncategorized.
        /// </summary>
        public void RefreshLists()
        {
            updating=true;resources.Items.Clear();
            foreach(var material in Materials)
            {
                string subject=Data.Text(material,"refName","");
                string search=this.Find<TextBox>("ResourceSearch").Text.Trim();
                if(search!="" && subject.IndexOf(search,StringComparison.OrdinalIgnoreCase)<0)continue;
                if(resourceFilter!="全部" && Data.Text(material,"category","未分类")!=resourceFilter)continue;
                var item=new ListBoxItem{Content=ResourcePreview(material),Tag=material,Padding=new System.Windows.Thickness(5,7,5,7)};resources.Items.Add(item);
            }
            // After the list, tasks are refreshed and the canvas is redrawn.
            updating=false;RefreshTasks();Surface.InvalidateVisual();
        }
    }
}
