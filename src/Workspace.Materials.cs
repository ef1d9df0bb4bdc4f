/*
 * Loads server state into the workspace and manages the material library. Hydrate fills the
 * project picker, then either reloads the shared board or refreshes tasks. Materials are removed,
 * or imported from dropped image files that are uploaded one at a time, and the whole list is then
 * written back with a PUT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Runtime.InteropServices;
namespace WelveBex
{
    public partial class Workspace : Window
    {
        async Task Hydrate(bool loadBoard)
        {
            State = Data.D(await Client.Call("/api/state"));
            Materials = Data.Items(Data.Get(State, "materials"));
            updating = true;
            projects.Items.Clear();
                    // The entry whose key equals activeCanvasId becomes selected. With no match,
                    // nothing is selected.
                    foreach (KeyValuePair<string, object> entry in Data.D(Data.Get(State, "canvases"))) { var item = new ComboBoxItem { Content = Data.Text(entry.Value, "name"), Tag = entry.Key }; projects.Items.Add(item); if (entry.Key == Data.Text(State, "activeCanvasId")) projects.SelectedItem = item; }
                    RefreshAccountCards(); updating = false;
            // When loadBoard is true, Board is replaced with sharedBoard and redrawn. Otherwise
            // only the task views refresh.
            if (loadBoard) { Board = Data.D(Data.Get(State, "sharedBoard")); LoadBoard(); }
            else { RefreshTasks(); UpdateTask(); }
            Find<TextBlock>("Foot").Text = "已同步 · " + DateTime.Now.ToString("HH:mm:ss") + " · " + Client.Base;
        }
        async Task RemoveMaterial(Dictionary<string, object> material)
        {
            // The lookup compares dictionaries by reference, so an equal copy is not found and
            // nothing happens.
            var index = Materials.IndexOf(material);
            if (index < 0) return;
            Materials.RemoveAt(index);
            // If the save fails, the material goes back at its old index before the exception
            // propagates, and RefreshLists is skipped.
            try { await SaveMaterials(); } catch { Materials.Insert(index, material); throw; }
            RefreshLists();
        }
        async Task SaveMaterials() => await Client.Call("/api/materials", "PUT", Data.Obj("materials", Materials));
        async Task ImportMaterials(IDataObject data)
        {
            var paths = DropFiles(data);
            if (paths.Length == 0) throw new InvalidOperationException("请拖入本地 PNG、JPG 或 WebP 图片文件");
            // The extension check is case-insensitive, so "Photo.JPG" passes.
            var images = paths.Where(file => new[] { ".png", ".jpg", ".jpeg", ".webp" }.Contains(Path.GetExtension(file).ToLowerInvariant())).ToArray();
            if (images.Length == 0) throw new InvalidOperationException("支持 PNG、JPG 或 WebP 图片");
            Find<TextBlock>("Foot").Text = "正在导入素材…";
            await ImportLibrary(images);
            Find<TextBlock>("Foot").Text = "已导入 " + images.Length + " 张素材";
        }
        async Task ImportLibrary(string[] paths)
        {
            try {
            foreach (var path in paths)
            {
                var extension = Path.GetExtension(path).ToLowerInvariant();
                if (!new[] { ".png", ".jpg", ".jpeg", ".webp" }.Contains(extension)) continue;
                // If a file is over 10,000,000 bytes, the loop stops, but earlier uploads stay and
                // are saved by the finally block.
                if (new FileInfo(path).Length > 10000000L) throw new InvalidOperationException("图片不能超过10MB");
                var type = extension == ".png" ? "png" : extension == ".webp" ? "webp" : "jpeg";
                var data = "data:image/" + type + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
                var imported = Data.D(await Client.Call("/api/upload", "POST", Data.Obj("canvasId", Data.Text(Board, "id"), "data", data)));
                // Each upload result gets a new local id and a refName from the file name, e.g.
                // "cat.png" gives "cat".
                imported["id"] = Guid.NewGuid().ToString(); imported["refName"] = Path.GetFileNameWithoutExtension(path); imported["category"] = "未分类"; Materials.Add(imported);
            }
            } finally { await SaveMaterials(); RefreshLists(); }
            // Pictures reload only when every file succeeded.
            await Surface.LoadPictures();
        }
    }
}
