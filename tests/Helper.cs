/*
 * An xUnit collection fixture that runs stubs/helper.py under python3 once for all tests in the
 * helper collection. It uses a port the script chooses and a new temporary data directory. The
 * base URL is read from the first line the script prints. SignedIn registers users with the
 * fixture's registration code, and Dispose kills the process and deletes the data directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using WelveBex;
using Xunit;

/// 为整次测试启动 stubs/ 里的本地助手替身（随机端口、临时数据目录）。
public sealed class Helper : IDisposable
{
    public const string Code = "TEST-CODE";
    public readonly string Base, DataDir = Path.Combine(Path.GetTempPath(), "welvebex-tests-" + Guid.NewGuid().ToString("N"));
    readonly Process server;

    public Helper()
    {
        string root = Path.GetDirectoryName(typeof(Helper).Assembly.Location);
        while (!File.Exists(Path.Combine(root, "stubs", "helper.py"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
        // Port 0 lets the script pick the port. Standard output is redirected so the announced URL
        // can be read.
        server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "helper.py")}\" --port 0 --data \"{DataDir}\" --code {Code}") { UseShellExecute = false, RedirectStandardOutput = true });
        string line = server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("stand-in did not start");
        // Base is the first line from its first "http" onward, so any text before the URL is
        // dropped.
        Base = line.Substring(line.IndexOf("http", StringComparison.Ordinal));
    }

    /// 注册一个新用户并返回已登录的客户端，如同登录窗口所做。
    public async Task<Api> SignedIn(string name = null)
    {
        var client = new Api { Base = Base };
        var result = Data.D(await client.Call("/auth/register", "POST", Data.Obj("username", name ?? "u" + Guid.NewGuid().ToString("N").Substring(0, 10), "password", "password1", "registrationCode", Code)));
        // The token and user id from the registration reply make the client signed in.
        client.Token = Data.Text(result, "token"); client.UserId = Data.Text(Data.Get(result, "user"), "id");
        return client;
    }

    /// <summary>
    /// The process is killed only if it is still running, and an IOException while deleting the
    /// data directory is ignored.
    /// </summary>
    public void Dispose() { if (!server.HasExited) server.Kill(); try { Directory.Delete(DataDir, true); } catch (IOException) { } }
}

[CollectionDefinition("helper")]
public class HelperCollection : ICollectionFixture<Helper> { }
