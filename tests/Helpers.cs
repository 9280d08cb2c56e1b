using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using HocTruocChoi.Core;
using HocTruocChoi.Shared;

namespace HocTruocChoi.Tests;

sealed class TestPlatform : IPlatform
{
    /// <summary>
    /// A fresh folder per instance keeps tests that run in parallel from sharing engine data.
    /// </summary>
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "hoc-test-" + Guid.NewGuid().ToString("N"));
    public List<string> Logs { get; } = [];
    public string? UpdateExe;
    public bool Uninstalled;
    /// <summary>
    /// List&lt;T&gt; is not thread-safe, so concurrent calls to Log take the lock before adding.
    /// </summary>
    public void Log(string message) { lock (Logs) Logs.Add(message); }
    public void StartUpdate(string exePath) => UpdateExe = exePath;
    public void StartUninstall() => Uninstalled = true;
}

/// <summary>A real engine and CommandHandler on a data folder of their own, with a clock the test moves.</summary>
sealed class Rig
{
    /// <summary>
    /// The engine reads this field through the lambda given to its constructor, so a test moves
    /// time just by assigning it.
    /// </summary>
    public DateTime Now = new(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
    public readonly TestPlatform Pf;
    public readonly LockEngine Engine;
    public readonly CommandHandler Handler;

    public Rig(string serverUrl = "http://127.0.0.1:1/", TestPlatform? pf = null)
    {
        Pf = pf ?? new TestPlatform();
        Engine = new LockEngine(Pf, serverUrl, () => Now);
        Handler = new CommandHandler(Engine, Pf);
    }

    /// <summary>
    /// GetAwaiter().GetResult() blocks on the async handler and rethrows its exception unwrapped
    /// rather than as an AggregateException.
    /// </summary>
    public JsonObject Raw(string json, string user = "minh", bool fromUi = false) =>
        (JsonObject)JsonNode.Parse(Handler.Handle(json, user, fromUi).GetAwaiter().GetResult())!;

    /// <summary>
    /// Args are serialized and parsed again so anonymous objects become a JsonNode; null args are
    /// sent as an empty object.
    /// </summary>
    public JsonObject Call(string cmd, object? args = null, string user = "minh", bool fromUi = false) =>
        Raw(new JsonObject { ["id"] = 1, ["cmd"] = cmd, ["args"] = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(args ?? new { })) }.ToJsonString(), user, fromUi);

    /// <summary>Calls cmd and returns its data, failing the test on ok:false.</summary>
    public JsonNode? Ok(string cmd, object? args = null, string user = "minh", bool fromUi = false)
    {
        var r = Call(cmd, args, user, fromUi);
        Assert.True((bool)r["ok"]!, (string?)r["error"]);
        return r["data"];
    }

    public string Error(string cmd, object? args = null, string user = "minh") => (string)Call(cmd, args, user)["error"]!;

    public string Login(string password = "1234") => (string)Ok("parentLogin", new { password })!["name"]!;

    /// <summary>The questions of the user's open run, read from the engine to know the right answers.</summary>
    public List<Question> Questions(string user = "minh")
    {
        // Reads the private _users map and each entry's Run field by reflection. Renaming either,
        // or asking for a user with no entry, ends in a NullReferenceException rather than an
        // assertion failure.
        var users = (System.Collections.IDictionary)typeof(LockEngine).GetField("_users", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Engine)!;
        var rt = users[user]!;
        var run = (QuizRun?)rt.GetType().GetField("Run")!.GetValue(rt);
        // A user with no open run yields an empty list.
        return run?.Questions ?? [];
    }

    /// <summary>
    /// A choice is answered by its index. A word answer also writes out each step's label and
    /// expression as its working lines.
    /// </summary>
    public static TestAnswer Right(Question q) => q.Kind switch
    {
        "choice" => new TestAnswer { Value = q.Correct.ToString() },
        "word" => new TestAnswer { Value = q.Value().ToVi(), Lines = q.Steps.Select(s => new WordLine { Text = s.Label, Calc = s.Expr }).ToList() },
        _ => new TestAnswer { Value = q.Value().ToVi() },
    };
}

/// <summary>The cloud server stand-in, started on a free port with a copy of its data file.</summary>
public sealed class ServerFixture : IDisposable
{
    readonly Process _p;
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "hoc-srv-" + Guid.NewGuid().ToString("N"));
    public string Url { get; }
    public string DataFile => Path.Combine(Dir, "data.json");
    public string Received => File.Exists(Path.Combine(Dir, "received.jsonl")) ? File.ReadAllText(Path.Combine(Dir, "received.jsonl")) : "";

    public ServerFixture()
    {
        Directory.CreateDirectory(Dir);
        var bin = AppContext.BaseDirectory;
        File.Copy(Path.Combine(bin, "data.json"), DataFile);
        // Port 0 lets the OS pick a free port. The listener is stopped before the server starts,
        // so another process could take the port in between.
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Url = $"http://127.0.0.1:{port}/";
        var exe = Path.Combine(bin, "HocTruocChoi.Server.exe");
        // Under Mono the server exe is run through the mono runtime, with the exe path as the
        // first argument.
        var mono = Type.GetType("Mono.Runtime") != null;
        _p = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, $"{(mono ? $"\"{exe}\" " : "")}{port} \"{DataFile}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Polls up to 100 times, 100 ms apart, so it waits about 10 s for the server to accept a
        // connection.
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("Máy chủ giả lập không chạy");
    }

    public void Edit(Action<JsonObject> change)
    {
        var d = (JsonObject)JsonNode.Parse(File.ReadAllText(DataFile))!;
        change(d);
        File.WriteAllText(DataFile, d.ToJsonString());
    }

    /// <summary>
    /// Kill throws InvalidOperationException if the process has already exited.
    /// </summary>
    public void Dispose() { try { _p.Kill(); } catch (InvalidOperationException) { } }
}
