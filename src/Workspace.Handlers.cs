/*
 * Imports image files onto the board, saves the board to the server, and wires per-task buttons
 * and the floating editor's mouse events back to the Workspace window. ImportMaterial uploads each
 * file and places it on a grid three items wide, then calls Save once and reloads pictures. Save
 * writes Nodes and Edges into Board and PUTs a copy, and the saving flag makes overlapping calls
 * wait and retry. The nested helper classes hold the owner window and call its methods;
 * EditorChrome keeps its drag and resize state in owner fields shared by its press, move and
 * release handlers.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;

namespace WelveBex
{
    public partial class Workspace : Window
    {
        #region 工作台
        /// <summary>
        /// A file over 10,000,000 bytes throws and ends the import, so earlier files stay uploaded
        /// and placed but Save is never reached. Files with other extensions are skipped without
        /// advancing i, so they leave no gap in the grid.
        /// </summary>
        public async Task ImportMaterial(string[] paths, Point? point)
        {
            // With no drop point, placement starts at screen point (40,40), converted to board
            // coordinates by Surface.World.
            var p=point==null? Surface.World(new Point(40,40)) : point.Value;
            int i=0;
            foreach(var path in paths)
            {
                var file=new FileInfo(path);
                if(file.Length>10000000) throw new InvalidOperationException("图片不能超过10MB");
                var ext=Path.GetExtension(path).ToLowerInvariant(); if(!new[]{".png",".jpg",".jpeg",".webp"}.Contains(ext)) continue;
                var data="data:image/"+(ext==".png"?"png":ext==".webp"?"webp":"jpeg")+";base64,"+Convert.ToBase64String(File.ReadAllBytes(path));
                var resp=await Client.Call("/api/upload","POST",Data.Obj("canvasId",Data.Text(Board,"id",""),"data",data));
                var mat=Data.D(resp); mat["refName"]=Path.GetFileNameWithoutExtension(path);
                // i%3 picks the column and i/3 the row; for i=4 that is column 1, row 1, so the
                // item lands at p plus (260,200).
                PlaceMaterial(mat,new Point(p.X+(i%3)*260,p.Y+(i/3)*200)); i++;
            }
            await Save(); await Surface.LoadPictures();
        }
        async Task Save()
        {
            // Returns at once when nothing changed or no board is loaded.
            if(!dirty||Board.Count==0) return;
            // A second caller polls every 50 ms until the running save ends, then re-enters and
            // returns early if that save already cleared dirty.
            if(saving){await Task.Delay(50); await Save(); return;} saving=true;
            // The JSON round trip sends a separate object graph, so edits during the await cannot
            // change the payload. dirty is cleared before the request, so those edits set it
            // again; a failed request restores it and rethrows.
            try{ Board["nodes"]=Nodes; Board["edges"]=Edges; var clone=Data.Json.DeserializeObject(Data.Json.Serialize(Board)); dirty=false;
                await Client.Call("/api/board","PUT",Data.Obj("canvasId",Data.Text(Board,"id",""),"board",clone)); Find<TextBlock>("Foot").Text="已保存 · "+DateTime.Now.ToString("HH:mm:ss");}
            catch{dirty=true;throw;}finally{saving=false;}
        }
        sealed class TaskCard
        {
            public NodeCard row;
            public Dictionary<string,object> job;
            public string state;
            public Border preview;
            public Workspace owner;
            /// <summary>
            /// A submitted task in the "attention" state needs user confirmation before its node is
            /// reselected and generated again.
            /// </summary>
            public async void Retry(object sender,RoutedEventArgs args){if(state=="attention" && Convert.ToBoolean(Data.Get(job,"submitted",false)) && !owner.Confirm("重新提交任务","原任务可能已提交到豆包，重新提交可能重复生成。确定继续？")) return; try{owner.Select(row.node); await owner.Generate();}catch(Exception ex){owner.ShowError(ex.Message);}}
        }
        sealed class VideoPreview
        {
            public TaskCard card;
            public NodeCard row;
            public MediaElement media;
            public bool active;
            /// <summary>
            /// active is checked after the path lookup, so a hide that happens during the await
            /// stops playback from starting. A failed lookup swaps the preview for a gray hint
            /// text.
            /// </summary>
            public async void ShowVideoOutput(object sender,RoutedEventArgs args){active=true;try{var path=await card.owner.VideoPathFor(card.job);if(active){media.Source=new Uri(path);media.Play();}}catch{card.preview.Child=new TextBlock{Text="点击定位节点查看视频",Foreground=Brushes.Gray,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};}}
            /// <summary>
            /// The pause waits 150 ms, then rewinds to zero only if the preview is still active.
            /// </summary>
            public void PauseVideoOutput(object sender,RoutedEventArgs args){var pause=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(150)};pause.Tick+=delegate{pause.Stop();if(active){media.Pause();media.Position=TimeSpan.Zero;}};pause.Start();}
            public void HideVideoOutput(object sender,RoutedEventArgs args){active=false;media.Close();}
        }
        sealed class CancelAction
        {
            public TaskCard card;
            public NodeCard row;
            public Button cancel;
            /// <summary>
            /// The button stays disabled while the request runs, so a second click cannot start
            /// another cancel.
            /// </summary>
            public async void Cancel(object sender,RoutedEventArgs args){cancel.IsEnabled=false;try{await card.owner.Client.Call("/api/cancel","POST",Data.Obj("id",Data.Text(card.job,"id",""),"accountId",Data.Text(card.job,"accountId","")));await card.owner.LoadState(false);card.owner.Notify("任务已取消",false,false);}catch(Exception ex){card.owner.ShowError(ex.Message);}finally{cancel.IsEnabled=true;}}
        }
        sealed class EditorChrome
        {
            public Border panel;
            public DockPanel grip;
            public Workspace owner;
            /// <summary>
            /// Capturing the mouse on the grip keeps move events arriving when the pointer leaves
            /// it.
            /// </summary>
            public void EditorHandle(object sender,MouseButtonEventArgs args){owner.editorDragPoint=args.GetPosition(owner.Find<Grid>("CanvasHost"));owner.draggingEditor=true;grip.CaptureMouse();args.Handled=true;}
            public void EditorHandleEnd(object sender,MouseButtonEventArgs args){owner.draggingEditor=false;grip.ReleaseMouseCapture();args.Handled=true;}
            /// <summary>
            /// EditorEdge returns bit flags: 1 left, 2 right, 4 top, 8 bottom, and 0 off the
            /// border. The press records the start pointer, size and offset, and each move measures
            /// from them.
            /// </summary>
            public void EditorSize(object sender,MouseButtonEventArgs args){var edge=owner.EditorEdge(args.GetPosition(panel),panel);if(edge==0)return;owner.editorResizeEdges=edge;owner.resizePointer=args.GetPosition(owner.Find<Grid>("CanvasHost"));owner.resizeSize=new Point(owner.editorWidth,owner.editorHeight);owner.resizeOffset=new Point(owner.editorOffsetX,owner.editorOffsetY);panel.CaptureMouse();args.Handled=true;}
            /// <summary>
            /// Dividing by Zoom turns screen pixels into board units. A left or top edge grows as
            /// the pointer moves outward, and the offset shifts by the size change actually
            /// applied. At zoom 2, dragging the left edge 40 px left gives dx=-20, so the width
            /// grows by 20 and offsetX drops by 20.
            /// </summary>
            public void EditorResize(object sender,MouseEventArgs args){if(owner.editorResizeEdges!=0&&args.LeftButton==MouseButtonState.Pressed){var p=args.GetPosition(owner.Find<Grid>("CanvasHost"));var dx=(p.X-owner.resizePointer.X)/owner.Surface.Zoom;var dy=(p.Y-owner.resizePointer.Y)/owner.Surface.Zoom;owner.ResizeFloatingEditor(owner.resizeSize.X+((owner.editorResizeEdges&1)!=0?-dx:(owner.editorResizeEdges&2)!=0?dx:0),owner.resizeSize.Y+((owner.editorResizeEdges&4)!=0?-dy:(owner.editorResizeEdges&8)!=0?dy:0));owner.editorOffsetX=owner.resizeOffset.X+((owner.editorResizeEdges&1)!=0?owner.resizeSize.X-owner.editorWidth:0);owner.editorOffsetY=owner.resizeOffset.Y+((owner.editorResizeEdges&4)!=0?owner.resizeSize.Y-owner.editorHeight:0);owner.PositionFloatingEditor();args.Handled=true;return;}
            // Edges 5 (left+top) and 10 (right+bottom) take the NW-SE cursor, 6 and 9 the NE-SW
            // one, a lone left or right edge WE, and anything else NS.
            var edge=owner.EditorEdge(args.GetPosition(panel),panel);if(edge==0)panel.ClearValue(FrameworkElement.CursorProperty);else panel.Cursor=(edge==5||edge==10)?Cursors.SizeNWSE:(edge==6||edge==9)?Cursors.SizeNESW:((edge&3)!=0)?Cursors.SizeWE:Cursors.SizeNS;}
            /// <summary>
            /// Returns early when no resize is active, so other releases are not marked handled.
            /// </summary>
            public void EditorSizeEnd(object sender,MouseButtonEventArgs args){if(owner.editorResizeEdges==0)return;owner.editorResizeEdges=0;panel.ReleaseMouseCapture();args.Handled=true;}
            public void EditorSizeLeave(object sender,MouseEventArgs args){if(owner.editorResizeEdges==0)panel.ClearValue(FrameworkElement.CursorProperty);}
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// Returns the slot number stored under the node's id, or 0 when none is stored.
        /// </summary>
        double At(Dictionary<string,object> slots,Dictionary<string,object>n)=>Data.Num(slots,Data.Text(n,"id",""),0);
        bool ImageTaskOf(Dictionary<string,object> n,Dictionary<string,object> task)=>Data.Text(task,"nodeId","")==Data.Text(n,"id","") && Data.Text(task,"kind","")=="image";
        bool IsFrom(Dictionary<string,object> e,Dictionary<string,object> n)=>Data.Text(n,"id","")==Data.Text(e,"from","");
        bool Removing(List<Dictionary<string,object>> remove,Dictionary<string,object> edge)=>remove.Contains(edge);
        bool HasId(string id,Dictionary<string,object> n)=>Data.Text(n,"id","")==id;
        bool Links(string from,string to,Dictionary<string,object> e)=>Data.Text(e,"from","")==from && Data.Text(e,"to","")==to;
        /// <summary>
        /// Scans Nodes for each edge to check that the edge's source node is an image.
        /// </summary>
        bool ImageInto(string to,Dictionary<string,object> e)=>Data.Text(e,"to","")==to && Nodes.Any(n=>Data.Text(n,"id","")==Data.Text(e,"from","") && Data.Text(n,"type","")=="image");
        Dictionary<string,object> SlotOutput(Dictionary<string,object> slots,Dictionary<string,object> r)=>Data.Obj("assetId",Data.Text(r,"assetId",""),"number",Data.Get(slots,Data.Text(r,"id",""),null),"label","图片"+Data.S(Data.Get(slots,Data.Text(r,"id",""),null)));
        #endregion
    }
}
