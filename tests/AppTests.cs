using System.IO.Pipes;
using System.Reflection;
using System.Text.Json.Nodes;

namespace HocTruocChoi.Tests;

/// <summary>
/// One ServerFixture instance is shared by every test in this class.
/// </summary>
public sealed class AppTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task PipeIoKeepsLinesApartOverARealPipe()
    {
        var name = "hoc-" + Guid.NewGuid().ToString("N");
        using var srv = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var cli = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Accepting starts before the client connects, because awaiting it first would wait
        // forever.
        var wait = srv.WaitForConnectionAsync();
        await cli.ConnectAsync(5000);
        await wait;
        var ct = CancellationToken.None;
        // Both lines are written before either is read, and byte mode keeps no message boundaries,
        // so ReadLine must split them. The Vietnamese text checks that non-ASCII characters come
        // back unchanged.
        await PipeIo.WriteLine(cli, "{\"cmd\":\"ping\",\"text\":\"Học xong chơi\"}", ct);
        await PipeIo.WriteLine(cli, "{\"cmd\":\"state\"}", ct);
        Assert.Equal("{\"cmd\":\"ping\",\"text\":\"Học xong chơi\"}", await PipeIo.ReadLine(srv, ct));
        Assert.Equal("{\"cmd\":\"state\"}", await PipeIo.ReadLine(srv, ct));
        await PipeIo.WriteLine(srv, "{\"ok\":true}", ct);
        Assert.Equal("{\"ok\":true}", await PipeIo.ReadLine(cli, ct));
        cli.Dispose();
        // Once the client end is closed, ReadLine gives null.
        Assert.Null(await PipeIo.ReadLine(srv, ct));
    }

    [Fact]
    public async Task InstallerPairsThroughTheEngine()
    {
        var pf = new TestPlatform();
        var setup = new Installer(pf, server.Url);
        async Task<JsonObject> Send(string json) => (JsonObject)JsonNode.Parse(await setup.Handle((JsonObject)JsonNode.Parse(json)!))!;
        Assert.Equal("Sai email hoặc mật khẩu tài khoản.", (string)(await Send("""{"id":1,"cmd":"pairLogin","args":{"email":"bo@example.com","password":"x"}}"""))["error"]!);
        var ok = await Send("""{"id":2,"cmd":"pairLogin","args":{"email":"bo@example.com","password":"matkhau123"}}""");
        Assert.Equal((2, true), ((int)ok["id"]!, (bool)ok["ok"]!));
        Assert.Equal("Mật khẩu cần ít nhất 4 ký tự.", (string)(await Send("""{"id":3,"cmd":"install","args":{"password":"12"}}"""))["error"]!);
        // The installer knows only its own commands, so engine commands such as state are refused.
        Assert.Equal("Lệnh không hợp lệ", (string)(await Send("""{"id":4,"cmd":"state"}"""))["error"]!);
        // Dịch vụ chạy sau khi cài đọc đúng trạng thái trình cài đã ghi.
        Assert.True((bool)new Rig(server.Url, pf).Ok("state")!["paired"]!);
    }

    [Fact]
    public void ServiceRunsTheEngineAndSavesOnStop()
    {
        var svc = new LockService();
        var log = Path.Combine(App.DataDir, "log.txt");
        var state = Path.Combine(App.DataDir, "state.json");
        // OnStart and OnStop are not public, so they are called by reflection.
        typeof(LockService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(svc, [Array.Empty<string>()]);
        Thread.Sleep(1500);
        // Deleting the state file after start shows that OnStop writes it.
        File.Delete(state);
        typeof(LockService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(svc, []);
        Assert.True(File.Exists(state));
        Assert.Contains("Dịch vụ dừng", File.ReadAllText(log));
    }

    [Fact]
    public void LockWindowExitsWhenItsPageCannotOpen()
    {
        // Một tệp chiếm tên thư mục hồ sơ trình duyệt, nên WebView2 không mở được trang.
        var xdg = Path.Combine(Path.GetTempPath(), "hoc-xdg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(xdg);
        File.WriteAllText(Path.Combine(xdg, "HocTruocChoi"), "");
        var exe = Path.Combine(AppContext.BaseDirectory, "HocTruocChoi.exe");
        var psi = new System.Diagnostics.ProcessStartInfo("xvfb-run", $"-a mono \"{exe}\" --ui") { UseShellExecute = false };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = xdg;
        using var p = System.Diagnostics.Process.Start(psi)!;
        // A hung window is killed after 30 seconds and counted as -1, so the test fails instead of
        // hanging.
        var exited = p.WaitForExit(30000);
        if (!exited) p.Kill();
        Assert.Equal(0, exited ? p.ExitCode : -1);
    }
}

public sealed class PageTests
{
    [Fact]
    public void PagesAreEmbeddedAndCallOnlyKnownCommands()
    {
        var asm = typeof(App).Assembly;
        Assert.Subset(asm.GetManifestResourceNames().ToHashSet(), new HashSet<string> { "web/index.html", "web/app.js", "web/app.css" });
        var js = new StreamReader(asm.GetManifestResourceStream("web/app.js")!).ReadToEnd();
        var cmds = System.Text.RegularExpressions.Regex.Matches(js, @"call\('(\w+)'").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
        Assert.Contains("submit", cmds);
        var r = new Rig();
        // Every command the page calls except install must be known to the engine, though it may
        // still answer with some other error.
        foreach (var cmd in cmds.Where(c => c != "install"))
            Assert.NotEqual("Lệnh không hợp lệ", (string?)r.Call(cmd, fromUi: true)["error"]);
    }
}
