/*
 * Integration tests that drive Api against the local helper process started once by the shared
 * Helper fixture. Most tests use a freshly registered, signed-in client. They cover sign-in and
 * registration, the remembered login, update offers, boards, materials, the job lifecycle,
 * accounts and sign-out. Rejected calls are checked by the exact message of the
 * InvalidOperationException that Api throws, read through Refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelveBex;
using Xunit;

/// <summary>
/// Every class in the helper collection shares one Helper instance, and xUnit does not run tests in
/// the same collection in parallel.
/// </summary>
[Collection("helper")]
public class ApiTests
{
    readonly Helper helper;
    public ApiTests(Helper helper) { this.helper = helper; }

    /// <summary>
    /// Assert.ThrowsAsync requires exactly InvalidOperationException, not a derived type, and
    /// returns the exception so its message can be compared.
    /// </summary>
    static async Task<string> Refused(Func<Task> call) => (await Assert.ThrowsAsync<InvalidOperationException>(call)).Message;

    [Fact]
    public async Task SignInWithTheRegisteredPassword()
    {
        // A random suffix keeps names unique, because the helper's data lasts for the whole test
        // run.
        string name = "user" + Guid.NewGuid().ToString("N").Substring(0, 8);
        await helper.SignedIn(name);
        var client = new Api { Base = helper.Base };
        // password1 is the password that Helper.SignedIn registers.
        var result = Data.D(await client.Call("/auth/login", "POST", Data.Obj("username", name, "password", "password1")));
        Assert.NotEqual("", Data.Text(result, "token"));
        Assert.Equal(name, Data.Text(Data.Get(result, "user"), "username"));
        Assert.Equal("账号或密码错误", await Refused(() => client.Call("/auth/login", "POST", Data.Obj("username", name, "password", "wrong-password"))));
    }

    [Fact]
    public async Task RegisterNeedsTheRegistrationCode()
    {
        var client = new Api { Base = helper.Base };
        // Only Helper.Code is accepted as the registration code.
        Assert.Equal("注册码不正确", await Refused(() => client.Call("/auth/register", "POST", Data.Obj("username", "someone", "password", "password1", "registrationCode", "WRONG"))));
    }

    [Fact]
    public void RememberedLoginIsSavedLoadedAndCleared()
    {
        SavedLogin.Save("alice", "secret-password");
        var saved = SavedLogin.Load();
        Assert.Equal("alice", Data.Text(saved, "username"));
        Assert.Equal("secret-password", Data.Text(saved, "password"));
        SavedLogin.Clear();
        // After Clear, Load returns an empty collection, not null.
        Assert.Empty(SavedLogin.Load());
    }

    [Fact]
    public async Task UpdateCheckOffersAFilePlacedInTheUpdatesFolder()
    {
        var client = new Api { Base = helper.Base };
        // At first no update is offered. A file named WelveBex-63.exe placed in DataDir/updates is
        // then offered as version 63, with its size and digest.
        Assert.False(Data.B(await client.CheckAppUpdate(), "available"));
        string folder = Path.Combine(helper.DataDir, "updates"), file = Path.Combine(folder, "WelveBex-63.exe");
        Directory.CreateDirectory(folder); File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4 });
        try
        {
            var update = await client.CheckAppUpdate();
            Assert.True(Data.B(update, "available"));
            Assert.Equal("63", Data.Text(update, "version"));
            Assert.Equal(4, Data.Num(update, "size"));
            Assert.Equal("9f64a747e1b97f131fabb6b447296c9b6f0201e79fb3c5356e6c77e89b6a806a", Data.Text(update, "sha256"));
            // The update URL is absolute, and PathAndQuery strips the host so Bytes gets a path
            // relative to Base.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, await client.Bytes(new Uri(Data.Text(update, "url")).PathAndQuery));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task StateHoldsTheUserAndTheFirstBoard()
    {
        var client = await helper.SignedIn("stateuser" + Guid.NewGuid().ToString("N").Substring(0, 6));
        var state = await client.State();
        Assert.StartsWith("stateuser", Data.Text(Data.Get(state, "pool"), "cyraroName"));
        // A new user has exactly one project, and its id is a key in canvases.
        var project = Assert.Single(Data.Items(Data.Get(state, "projects")));
        Assert.True(Data.D(Data.Get(state, "canvases")).ContainsKey(Data.Text(project, "id")));
        Assert.Contains("网页当前模型", ((System.Collections.IEnumerable)Data.Get(state, "models")).Cast<object>().Select(Data.S));
    }

    [Fact]
    public async Task BoardIsCreatedRenamedSavedAndLoaded()
    {
        var client = await helper.SignedIn();
        string id = Data.Text(await client.CreateBoard(), "id");
        await client.Call("/api/canvas-rename", "POST", Data.Obj("canvasId", id, "name", "分镜"));
        var nodes = new List<Dictionary<string, object>> { Data.Obj("id", "n1", "type", "video", "x", 10, "y", 20), Data.Obj("id", "n2", "type", "text") };
        // The view includes negative and fractional numbers, to check that they survive a save and
        // load unchanged.
        await client.Save(id, nodes, new List<Dictionary<string, object>> { Data.Obj("from", "n2", "to", "n1") }, Data.Obj("view", Data.Obj("x", -120.5, "y", 30, "z", 1.2)));
        var board = await client.Board(id);
        Assert.Equal("分镜", Data.Text(board, "name"));
        Assert.Equal(new[] { "n1", "n2" }, Data.Items(Data.Get(board, "nodes")).Select(n => Data.Text(n, "id")));
        Assert.Equal("n2", Data.Text(Data.Items(Data.Get(board, "edges"))[0], "from"));
        Assert.Equal(1.2, Data.Num(Data.Get(board, "view"), "z"));
        Assert.Equal(-120.5, Data.Num(Data.Get(board, "view"), "x"));
        Assert.Equal("画布不存在", await Refused(() => client.Board("missing")));
    }

    [Fact]
    public async Task PollSeesOnlyChangesMadeElsewhere()
    {
        var client = await helper.SignedIn();
        string id = Data.Text(await client.CreateBoard(), "id");
        // 5640/7 is a repeating fraction, and y is the same value written out in decimal. The
        // stored nodes must still match the local list after the round trip.
        var nodes = new List<Dictionary<string, object>> { Data.Obj("id", "n1", "type", "video", "x", 5640.0 / 7, "y", 805.7142857142858) };
        var edges = new List<Dictionary<string, object>>();
        await client.Save(id, nodes, edges, Data.Obj());
        Func<Task<object>> helperNodes = async () => Data.Get(Data.Get(Data.Get(await client.State(), "canvases"), id), "nodes");
        Assert.True(Data.Same(await helperNodes(), nodes));
        // The node is copied, so the original list stays unchanged for comparison. A shift of 1/7,
        // about 0.14, must count as a change.
        var moved = new List<Dictionary<string, object>> { new Dictionary<string, object>(nodes[0]) { ["x"] = 5641.0 / 7 } };
        await client.Save(id, moved, edges, Data.Obj());
        Assert.False(Data.Same(await helperNodes(), nodes));
    }

    [Fact]
    public async Task UploadedImageBecomesAMaterialWithItsFile()
    {
        var client = await helper.SignedIn();
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        byte[] bytes = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 7 };
        File.WriteAllBytes(file, bytes);
        try
        {
            var material = await client.Upload("board", file);
            Assert.Equal(Path.GetFileNameWithoutExtension(file), Data.Text(material, "refName"));
            // The image path sits under /assets/shared with a hex-and-dash name, and the .png
            // extension is kept.
            Assert.Matches(@"^/assets/shared/[a-f0-9-]+\.png$", Data.Text(material, "image"));
            Assert.Equal(bytes, await client.Bytes(Data.Text(material, "image")));
            var refs = Data.Items(Data.Get(Data.Get(await client.State(), "materials"), "refs"));
            Assert.Equal(Data.Text(material, "id"), Data.Text(Assert.Single(refs), "id"));
            refs[0]["refName"] = "主角";
            // Renaming works by PUTting the whole materials list back.
            await client.Call("/api/materials", "PUT", Data.Obj("materials", refs));
            Assert.Equal("主角", Data.Text(Data.Items(Data.Get(Data.Get(await client.State(), "materials"), "refs"))[0], "refName"));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task TaskRunsToADownloadableVideo()
    {
        var client = await helper.SignedIn();
        string account = Data.Text(Data.Get(await client.AddAccount(), "account"), "id");
        Func<Task<Dictionary<string, object>>> submit = async () => Data.D(Data.Get(Data.D(await client.Call("/api/jobs", "POST", Data.Obj("accountId", account, "canvasId", "board", "node", Data.Obj("id", "n1", "kind", "video", "prompt", "海边日落")))), "job"));
        var job = await submit(); string id = Data.Text(job, "id");
        Assert.Equal("queued", Data.Text(job, "status"));
        // Lifecycle: a new job is queued; cancelling gives cancelled, restoring gives queued
        // again, and resuming at a named step gives running.
        Assert.Equal("cancelled", Data.Text(await client.CancelTask(id), "status"));
        Assert.Equal("queued", Data.Text(await client.RestoreTask(id), "status"));
        Assert.Equal("running", Data.Text(await client.ResumeTask(id, "uploaded_crop_pop"), "status"));
        var done = await client.Call("job", new { id });
        Assert.Equal("succeeded", Data.Text(done, "status"));
        // Restore is refused once the job has succeeded.
        Assert.Equal("只有已取消的任务可以恢复", await Refused(() => client.RestoreTask(id)));
        string video = Data.Text(await client.ResolveTask(id), "videoUrl");
        byte[] bytes = await client.Bytes(video);
        // MP4 files carry the ftyp box type at byte offset 4.
        Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(bytes, 4, 4));
        string source = Path.GetTempFileName(), target = source + ".mp4";
        File.WriteAllBytes(source, bytes);
        try
        {
            await client.Call("copy_file", Data.Obj("source", source, "target", target, "nodeId", "n1", "taskType", "download"));
            Assert.Equal(bytes, File.ReadAllBytes(target));
        }
        finally { File.Delete(source); File.Delete(target); }
        // A freshly submitted job has no video yet, so resolving it is refused.
        Assert.Equal("视频尚未生成", await Refused(async () => await client.ResolveTask(Data.Text(await submit(), "id"))));
    }

    [Fact]
    public async Task SyncStepsTheBoardsJobsAndRefreshesAccountPages()
    {
        var client = await helper.SignedIn();
        string account = Data.Text(Data.Get(await client.AddAccount(), "account"), "id"), board = Data.Text(await client.CreateBoard(), "id");
        await client.OpenAccount(account);
        await client.Call("/api/jobs", "POST", Data.Obj("accountId", account, "canvasId", board, "node", Data.Obj("id", "n1", "kind", "video", "prompt", "雨夜")));
        // After the account page is opened, Sync moves the board's queued job to running.
        Assert.Equal("running", Data.Text(Data.Items(Data.Get(await client.Sync(board), "jobs"))[0], "status"));
        Assert.Equal("logged_in", Data.Text(Data.Items(Data.Get(await client.RefreshAccountPages(), "accounts"))[0], "webStatus"));
    }

    [Fact]
    public async Task AccountIsOpenedUntilLoggedInThenSelectedHiddenAndRemoved()
    {
        var client = await helper.SignedIn();
        string id = Data.Text(Data.Get(await client.AddAccount(), "account"), "id");
        // An opened account waits for login, and the web-status call then reports it as logged in.
        Assert.Equal("waiting_login", Data.Text(await client.OpenAccount(id), "webStatus"));
        Assert.Equal("logged_in", Data.Text(await client.Call("/api/web-status", "POST", Data.Obj("id", id)), "webStatus"));
        await client.SwitchAccount(id);
        Assert.True(Data.B(await client.HideAccount(id, true), "hidden"));
        var state = await client.State();
        Assert.Equal(id, Data.Text(state, "activeAccountId"));
        Assert.Equal("logged_in", Data.Text(Data.Items(Data.Get(state, "accounts"))[0], "status"));
        Assert.Empty(Data.Items(Data.Get(await client.RemoveAccount(id), "accounts")));
        Assert.Equal("豆包账号不存在", await Refused(() => client.OpenAccount(id)));
    }

    [Fact]
    public async Task CloseSignsOutOnTheServer()
    {
        var client = await helper.SignedIn();
        // The second client copies the token. Once Close clears the token locally, the server
        // rejects the copy too, which shows the sign-out happened on the server.
        var stolen = new Api { Base = helper.Base, Token = client.Token };
        client.Close();
        Assert.Equal("", client.Token);
        Assert.Equal("请先登录", await Refused(() => stolen.State()));
    }

    [Fact]
    public async Task UnreachableServerAsksToStartTheHelper()
    {
        // Port 0 takes a free port. Stopping the listener straight away leaves nothing listening
        // there, so the connection is refused.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        Assert.Equal("无法连接服务，请确认本地助手已启动", await Refused(() => new Api { Base = "http://127.0.0.1:" + port }.State()));
    }
}
