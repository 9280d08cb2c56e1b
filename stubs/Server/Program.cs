// Stand-in for the maker's cloud server, which can't be had: serves the calls the engine makes
// (pair, sync, quiz, result, event, activity, update) on 127.0.0.1 from one JSON data file.
// Questions come from OfflineQuiz; sync always answers Licensed = false (a licence server stand-in refuses).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HocTruocChoi.Shared;

namespace HocTruocChoi.Server;

sealed class Device { public string Id { get; set; } = ""; public string Token { get; set; } = ""; public string Machine { get; set; } = ""; }
sealed class Account
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public bool AutoUpdate { get; set; }
    public ChildProfile Default { get; set; } = new();
    public List<AccountProfile> Accounts { get; set; } = [];
    public List<DeviceCommand> Commands { get; set; } = [];
    public List<Device> Devices { get; set; } = [];
}
sealed class UpdateInfo { public string Version { get; set; } = ""; public string File { get; set; } = ""; }
sealed class Data { public List<Account> Accounts { get; set; } = []; public UpdateInfo Update { get; set; } = new(); }
sealed class PairRequest { public string Email { get; set; } = ""; public string Password { get; set; } = ""; public string Machine { get; set; } = ""; }

static class Program
{
    static readonly JsonSerializerOptions Opt = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    static readonly object Gate = new();
    static string _dataFile = "";
    static int _port;

    // Cách chạy: HocTruocChoi.Server.exe [port] [data.json]
    static void Main(string[] args)
    {
        _port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        _dataFile = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json"));
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{_port}/");
        http.Start();
        Console.WriteLine($"Máy chủ giả lập: http://127.0.0.1:{_port}/ (dữ liệu {_dataFile})");
        while (true)
        {
            var ctx = http.GetContext();
            Task.Run(() => Serve(ctx));
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var (status, body) = Route(ctx.Request);
            res.StatusCode = status;
            if (body is byte[] bytes) { res.ContentType = "application/zip"; res.OutputStream.Write(bytes, 0, bytes.Length); }
            else if (body != null)
            {
                res.ContentType = "application/json; charset=utf-8";
                var b = JsonSerializer.SerializeToUtf8Bytes(body, Opt);
                res.OutputStream.Write(b, 0, b.Length);
            }
        }
        catch (Exception e) when (e is JsonException or HttpListenerException or IOException)
        {
            Console.WriteLine("Lỗi: " + e.Message);
            try { res.StatusCode = 400; } catch (InvalidOperationException) { }
        }
        finally { res.Close(); }
    }

    static (int, object?) Route(HttpListenerRequest req)
    {
        var path = req.Url!.AbsolutePath.TrimEnd('/');
        var text = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        T Body<T>() where T : new() => text.Length == 0 ? new T() : JsonSerializer.Deserialize<T>(text, Opt) ?? new T();
        Console.WriteLine($"{req.HttpMethod} {path}");
        lock (Gate)
        {
            var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(_dataFile), Opt)!;
            if (req.HttpMethod == "POST" && path == "/api/pair")
            {
                var p = Body<PairRequest>();
                var acc = data.Accounts.FirstOrDefault(a => string.Equals(a.Email, p.Email.Trim(), StringComparison.OrdinalIgnoreCase) && a.Password == p.Password);
                if (acc == null) return (401, new { error = "Sai email hoặc mật khẩu" });
                var dev = new Device { Id = Guid.NewGuid().ToString("N"), Token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + Guid.NewGuid().ToString("N"), Machine = p.Machine };
                acc.Devices.Add(dev);
                Save(data);
                return (200, new PairResponse { DeviceId = dev.Id, Token = dev.Token });
            }
            if (req.HttpMethod == "GET" && path == "/api/update/file")
            {
                var f = UpdateFile(data);
                return f == null ? (404, null) : (200, File.ReadAllBytes(f));
            }

            var auth = req.Headers["Authorization"] ?? "";
            var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7) : "";
            var owner = data.Accounts.FirstOrDefault(a => a.Devices.Any(d => d.Token == token));
            if (token.Length == 0 || owner == null) return (401, new { error = "Máy chưa ghép với tài khoản" });
            var device = owner.Devices.First(d => d.Token == token);

            switch (req.HttpMethod, path)
            {
                case ("POST", "/api/sync"):
                    var commands = owner.Commands;
                    owner.Commands = [];
                    Save(data);
                    return (200, new SyncResponse { Licensed = false, AutoUpdate = owner.AutoUpdate, Accounts = owner.Accounts, Default = owner.Default, Commands = commands });
                case ("POST", "/api/quiz"):
                    var q = Body<QuizRequest>();
                    return (200, q.Test ? OfflineQuiz.MakeTest(q.Grade, q.Lesson, similar: q.Similar) : OfflineQuiz.Make(q.Grade, q.Lesson, q.Count));
                case ("POST", "/api/result" or "/api/event" or "/api/activity"):
                    var line = JsonSerializer.Serialize(new { at = DateTime.UtcNow, device = device.Id, type = path.Substring(5), body = JsonDocument.Parse(text).RootElement }, OneLine);
                    File.AppendAllText(Path.Combine(Path.GetDirectoryName(_dataFile)!, "received.jsonl"), line + "\n");
                    return (204, null);
                case ("GET", "/api/update"):
                    var file = UpdateFile(data);
                    if (file == null) return (404, new { error = "Chưa có bản cập nhật" });
                    using (var sha = SHA256.Create())
                        return (200, new { version = data.Update.Version, url = $"http://127.0.0.1:{_port}/api/update/file",
                            sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant() });
            }
            return (404, new { error = "Không có lệnh này" });
        }
    }

    static readonly JsonSerializerOptions OneLine = new(JsonSerializerDefaults.Web);

    static string? UpdateFile(Data data)
    {
        if (data.Update.File.Length == 0) return null;
        var f = Path.Combine(Path.GetDirectoryName(_dataFile)!, data.Update.File);
        return File.Exists(f) ? f : null;
    }

    static void Save(Data data) => File.WriteAllText(_dataFile, JsonSerializer.Serialize(data, Opt));
}
