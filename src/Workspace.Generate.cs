/*
 * Submits generation jobs for the selected canvas node and handles playback of job videos.
 * Generate checks the node, account, prompt and duration, saves, then posts a detached copy of the
 * node to /api/jobs. That copy carries reference images and prompts from upstream text nodes, and
 * state is reloaded afterwards. Each account id is tracked in openingAccounts while its window
 * opens, so repeated clicks for that id send no duplicate login call. Every playback path resolves
 * its file through VideoPathFor, which caches each job's video in a temp folder and reuses it on
 * later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace WelveBex {
  public partial class Workspace : Window {
    async Task Generate() {
      if (Selected == null) throw new InvalidOperationException("请先选择视频或图像生成节点");
      Notify("正在检查账号和生成参数…", false, false);
      RequireAccount();
      if (string.IsNullOrWhiteSpace(prompt.Text)) throw new InvalidOperationException("请填写提示词");
      int limit;
      // Only video nodes are checked: "0", "16" and "3.5" all fail, while "15" passes.
      if (Data.Text(Selected, "type") == "video" && (!int.TryParse(duration.Text, out limit) || limit < 1 || limit > 15)) throw new InvalidOperationException("时长需为1至15秒整数");
      // Refuses a second submission while the current job is in any unfinished status. A job
      // without a status reads as "" and passes.
      if (job != null && new[] { "queued", "uploading", "preparing", "prepared", "submitting", "awaiting_confirmation", "running" }.Contains(Data.Text(job, "status", "")))
        throw new InvalidOperationException("此视频的任务仍在进行中");
      Notify("正在提交任务，请稍候…", false, false);
      Find<Button>("Generate").Content = "正在提交…";
      // Saving comes before the copy so the submitted node matches the persisted canvas.
      await Save();
      // Round-tripping through JSON yields a separate dictionary, so the fields added below are
      // not written into Selected.
      var node = Data.D(Data.Json.DeserializeObject(Data.Json.Serialize(Selected)));
      node["kind"] = Data.Text(Selected, "type") == "image" ? "image" : "video";
      node["entryMode"] = Data.Text(Selected, "entryMode", "chat");
      if (Data.Text(Selected, "type") == "video") node["aspectRatio"] = Data.Text(Selected, "aspectRatio", "16:9");
      var refs = References();
      var slots = Data.D(Data.Get(Selected, "referenceSlots", null));
      node["assetIds"] = refs.Select(x => Data.Text(x, "assetId")).ToArray();
      // Each reference's role is looked up in referenceSlots under that reference's own id.
      node["referenceImages"] = refs.Select(x => new Dictionary<string, object> { { "assetId", Data.Text(x, "assetId") }, { "url", Data.Text(x, "image") }, { "name", Data.Text(x, "refName") }, { "role", Data.Text(slots, Data.Text(x, "id")) } }).ToArray();
      // Collects the non-empty prompts of text nodes that have an edge into the selected node,
      // skipping edges whose source node no longer exists.
      var conn = Edges.Where(e => Data.Text(e, "to") == Data.Text(Selected, "id")).Select(e => Nodes.FirstOrDefault(n => Data.Text(n, "id") == Data.Text(e, "from"))).Where(n => n != null && Data.Text(n, "type") == "text" && Data.Text(n, "prompt") != "").Select(n => Data.Text(n, "prompt"));
      // Upstream prompts come first, one per line, and the node's own prompt comes last. For
      // example, "a cat" upstream and "running" here give "a cat\nrunning".
      node["prompt"] = string.Join("\n", conn.Concat(new[] { prompt.Text }));
      await Client.Call("/api/jobs", "POST", Data.Obj("accountId", accountId, "canvasId", Data.Text(Board, "id", ""), "node", node));
      Notify("任务已提交，请查看节点进度", false, false);
      await LoadState(false);
    }

    async Task OpenAccountWithFeedback(string id) {
      if (id == "") throw new InvalidOperationException("请先添加并选择豆包账号");
      // HashSet.Add returns false when the id is already present, so a call made while an earlier
      // one is still awaiting only notifies and returns.
      if (!openingAccounts.Add(id)) { Notify("账号窗口正在打开，请稍候…", false, false); return; }
      try {
        Notify("正在打开豆包账号窗口…", false, false); Find<TextBlock>("Foot").Text = "正在打开豆包账号窗口…";
        await Client.Call("/api/login", "POST", Data.Obj("id", id));
        Notify("豆包账号窗口已打开，未登录时请扫码登录", false, false); Find<TextBlock>("Foot").Text = "豆包账号窗口已打开";
      } catch (Exception ex) { ShowError("打开豆包账号失败：" + ex.Message); }
      finally { openingAccounts.Remove(id); }
    }

    async Task OpenTaskAccount(Dictionary<string, object> node) {
      // Uses the node's task account, falling back to the current accountId when the task has
      // none.
      try { await OpenAccountWithFeedback(Data.Text(TaskFor(node), "accountId", accountId)); } catch (Exception ex) { ShowError(ex.Message); }
    }

    async Task RefreshJob(string route) {
      if (job == null) return;
      // State is reloaded after the call so the refreshed job appears in the view.
      await Client.Call("/api/" + route, "POST", Data.Obj("id", Data.Text(job, "id", ""), "accountId", Data.Text(job, "accountId", ""), "syncVideo", true)); await LoadState(false);
    }

    async Task OpenVideo(Dictionary<string, object> node) {
      try {
        var task = TaskFor(node);
        string source = Data.Text(task, "videoUrl", "");
        Surface.PlayNodeVideo(source, await VideoPathFor(task));
      } catch (Exception ex) { ShowError(ex.Message); }
    }

    async Task PlayLocalPreview() { try { await Play(); } catch (Exception ex) { ShowError(ex.Message); } }

    async Task PlayNodePreview() {
      if (Selected == null) return;
      var node = Selected;
      var source = Data.Text(job, "videoUrl", "");
      string cached = await LocalVideo();
      // Fetching can take a while, so the video plays only if the same node is still selected;
      // otherwise the result is dropped.
      if (Selected == node) {
        player.Visibility = Visibility.Collapsed;
        Surface.PlayNodeVideo(source, cached);
      }
    }

    async Task<string> LocalVideo() {
      return await VideoPathFor(job);
    }

    public async Task<string> VideoPathFor(Dictionary<string, object> sourceJob) {
      if (sourceJob == null || Data.Text(sourceJob, "videoUrl", "") == "") throw new InvalidOperationException("当前任务尚无视频");
      string remoteUrl = Data.Text(sourceJob, "videoUrl", ""), folder = Path.Combine(Path.GetTempPath(), "WelveBexPreview");
      Directory.CreateDirectory(folder);
      // Naming the file by job id plus a hash of the URL means a changed URL for the same job gets
      // a new file.
      string path = Path.Combine(folder, Data.Text(sourceJob, "id") + "-" + remoteUrl.GetHashCode().ToString("x") + ".mp4");
      if (File.Exists(path)) return path;
      // Server-relative paths are fetched through Client instead of being downloaded directly.
      if (remoteUrl.StartsWith("/videos/")) { File.WriteAllBytes(path, await Client.Bytes(remoteUrl)); return path; }
      Uri remote; if (!Uri.TryCreate(remoteUrl, UriKind.Absolute, out remote) || remote.Scheme != "https") throw new InvalidOperationException("视频地址无效，请刷新任务结果");
      Notify("正在读取生成的视频…", false, false);
      // Downloading to a .part file and renaming it afterwards means an interrupted download never
      // leaves a file that the File.Exists check would treat as cached.
      await Task.Run(() => { using (var c = new WebClient()) { c.Headers["Referer"] = "https://www.cyraro.com/"; c.DownloadFile(remote, path + ".part"); File.Move(path + ".part", path); } });
      return path;
    }
  }
}
