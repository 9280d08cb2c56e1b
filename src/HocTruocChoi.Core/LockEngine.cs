using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using HocTruocChoi.Shared;

namespace HocTruocChoi.Core;

/// <summary>Những gì phải còn sau khi khởi động lại; ghi vào state.json trong thư mục dữ liệu.</summary>
public sealed class SavedState
{
    public string DeviceId { get; set; } = "";
    public string Token { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public AuthState Auth { get; set; } = new();
    public Dictionary<string, PlayBalance> Balances { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public SyncResponse? LastSync { get; set; }
    public DateTime? LastSyncUtc { get; set; }
    public Dictionary<string, List<WrongItem>> Wrong { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<ResultReport> PendingResults { get; set; } = [];
    public List<DeviceEvent> PendingEvents { get; set; } = [];
    public ActivityReport? Activity { get; set; }
}

public sealed class UserState
{
    public string User { get; set; } = "";
    public string Name { get; set; } = "";
    public int Grade { get; set; }
    public int Lesson { get; set; }
    public string LessonTitle { get; set; } = "";
    public bool Locked { get; set; }
    public int RemainingSec { get; set; }
    public int WarnSec { get; set; }
    public bool Paused { get; set; }
    public bool Hold { get; set; }
    public bool Paired { get; set; }
    public bool Licensed { get; set; }
    public object? Quiz { get; set; }
    public LastResult? Last { get; set; }
    /// <summary>Chỉ có trong getSettings.</summary>
    public ChildProfile? Profile { get; set; }
}

// Bộ máy khoá: thời gian chơi của từng user, bài làm, đăng nhập bố mẹ, đồng bộ với máy chủ.
public sealed class LockEngine
{
    public static readonly TimeSpan SyncEvery = TimeSpan.FromMinutes(5);
    static readonly TimeSpan SeenWindow = TimeSpan.FromSeconds(5), BlockFor = TimeSpan.FromMinutes(5), SessionIdle = TimeSpan.FromMinutes(30);
    const int MaxFails = 5, MaxAsks = 3, MinPassword = 4;

    readonly object _gate = new();
    readonly IPlatform _pf;
    readonly Func<DateTime> _now;
    readonly Cloud _cloud;
    readonly string _file;
    readonly SavedState _s;
    readonly ActivityBuffer _activity;
    readonly Dictionary<string, UserRuntime> _users = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, DateTime> _seen = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, DateTime> _sessions = [];
    readonly SemaphoreSlim _sending = new(1, 1);
    DateTime _lastTick, _lastSave;

    public string Version { get; } = typeof(LockEngine).Assembly.GetName().Version!.ToString(3);

    public LockEngine(IPlatform pf, string serverUrl, Func<DateTime>? clock = null)
    {
        _pf = pf;
        _now = clock ?? (() => DateTime.UtcNow);
        _cloud = new Cloud(serverUrl);
        Directory.CreateDirectory(pf.DataDir);
        _file = Path.Combine(pf.DataDir, "state.json");
        _s = Load();
        _cloud.Token = _s.Token;
        _activity = new ActivityBuffer(_s.Activity);
        foreach (var b in _s.Balances)
            _users[b.Key] = new UserRuntime { BalanceMs = b.Value.BalanceMs, Hold = b.Value.Hold, Paused = b.Value.Paused };
        _lastTick = _now();
    }

    bool Paired => _s.Token.Length > 0;

    SavedState Load()
    {
        try
        {
            if (File.Exists(_file)) return JsonSerializer.Deserialize<SavedState>(File.ReadAllText(_file), Json.Opt) ?? new();
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            _pf.Log("Không đọc được trạng thái đã lưu, bắt đầu lại: " + e.Message);
        }
        return new();
    }

    /// <summary>Ghi trạng thái ra đĩa (ghi file tạm rồi thay, để mất điện không làm hỏng file).</summary>
    public void Save()
    {
        lock (_gate)
        {
            _s.Balances = _users.ToDictionary(u => u.Key, u => new PlayBalance { BalanceMs = u.Value.BalanceMs, Hold = u.Value.Hold, Paused = u.Value.Paused }, StringComparer.OrdinalIgnoreCase);
            _s.Activity = _activity.Snapshot();
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_s, Json.Opt));
            if (File.Exists(_file)) File.Delete(_file);
            File.Move(tmp, _file);
            _lastSave = _now();
        }
    }

    UserRuntime Rt(string user) => _users.TryGetValue(user, out var r) ? r : _users[user] = new UserRuntime();

    ChildProfile Profile(string user)
    {
        var sync = _s.LastSync;
        if (sync == null) return new ChildProfile().Normalize();
        var acc = sync.Accounts.FirstOrDefault(a => string.Equals(a.WinUser, user, StringComparison.OrdinalIgnoreCase));
        return (acc?.Child ?? sync.Default).Copy().Normalize();
    }

    static bool IsLocked(UserRuntime r) => r.BalanceMs <= 0 || r.Hold || r.Paused;

    UserState StateOf(string user)
    {
        var r = Rt(user);
        var p = Profile(user);
        return new UserState
        {
            User = user, Name = p.Name, Grade = p.Grade, Lesson = p.CurrentLesson,
            LessonTitle = Curriculum.Get(p.Grade).Get(p.CurrentLesson)?.Title ?? "",
            Locked = IsLocked(r), RemainingSec = (int)((r.BalanceMs + 999) / 1000), WarnSec = p.WarnMinutes * 60,
            Paused = r.Paused, Hold = r.Hold, Paired = Paired, Licensed = _s.LastSync?.Licensed ?? false,
            Quiz = r.Run == null ? null : new { test = r.Run.Test, index = r.Run.Index, total = r.Run.Questions.Count },
            Last = r.Last,
        };
    }

    // ----- vòng khoá -----

    public UserState State(string user)
    {
        lock (_gate)
        {
            _seen[user] = _now();
            return StateOf(user);
        }
    }

    /// <summary>Gọi mỗi giây: user đang mở cửa sổ khoá và không bị khoá thì mất thời gian đã trôi.</summary>
    public void Tick()
    {
        lock (_gate)
        {
            var now = _now();
            var ms = (long)Math.Max(0, (now - _lastTick).TotalMilliseconds);
            _lastTick = now;
            var ranOut = false;
            foreach (var (user, r) in _users.Select(u => (u.Key, u.Value)))
            {
                if (!_seen.TryGetValue(user, out var seen) || now - seen > SeenWindow || IsLocked(r)) continue;
                r.BalanceMs = Math.Max(0, r.BalanceMs - ms);
                ranOut |= r.BalanceMs == 0;
            }
            if (ranOut || now - _lastSave > TimeSpan.FromSeconds(15)) Save();
        }
    }

    public UserState Play(string user)
    {
        lock (_gate)
        {
            var r = Rt(user);
            if (r.BalanceMs <= 0) throw new UserError("Con chưa có giờ chơi. Làm bài để được chơi nhé!");
            r.Paused = false;
            Event("play", user);
            Save();
            return StateOf(user);
        }
    }

    public UserState Pause(string user)
    {
        lock (_gate)
        {
            Rt(user).Paused = true;
            Event("pause", user);
            Save();
            return StateOf(user);
        }
    }

    // ----- bài làm -----

    List<SimilarHint> Hints(string user) =>
        (_s.Wrong.TryGetValue(user, out var w) ? w : []).Take(8)
            .Select(i => new SimilarHint { Key = i.Key, Lesson = i.Q.Lesson, Section = TestPaper.SectionOf(i.Q), Text = i.Q.Text }).ToList();

    async Task<List<Question>> Fetch(QuizRequest req)
    {
        List<Question> Valid(IEnumerable<Question> qs) => qs.Where(q => q.Validate() is null).ToList();
        if (Paired)
        {
            try
            {
                var qs = Valid(await _cloud.Post<List<Question>>("api/quiz", req));
                if (qs.Count > 0) return qs;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                _pf.Log("Máy chủ không ra đề, dùng đề offline: " + e.Message);
            }
        }
        return Valid(req.Test ? OfflineQuiz.MakeTest(req.Grade, req.Lesson, similar: req.Similar) : OfflineQuiz.Make(req.Grade, req.Lesson, req.Count));
    }

    static object View(QuizRun run) => run.Test
        ? new { test = true, paper = TestPaper.View(run.Questions), draft = run.Draft }
        : new { test = false, question = run.Questions[run.Index].ToView(run.Index, run.Questions.Count), answered = run.AnsweredCurrent };

    public async Task<object> StartQuiz(string user)
    {
        QuizRequest req;
        Task<List<Question>>? prefetch;
        string key;
        lock (_gate)
        {
            var r = Rt(user);
            if (r.Run is { Done: false } open) return View(open);
            var p = Profile(user);
            req = new QuizRequest { Grade = p.Grade, Lesson = p.CurrentLesson, Count = p.QuestionCount, Test = TestPaper.UsesTest(p.Grade), Similar = Hints(user), WinUser = user };
            key = JsonSerializer.Serialize(req, Json.Opt);
            prefetch = r.PrefetchKey == key ? r.Prefetch : null;
            r.Prefetch = null;
        }
        List<Question>? qs = null;
        if (prefetch != null)
        {
            try { qs = await prefetch; }
            catch (Exception e) { _pf.Log("Đề tải trước bị lỗi: " + e.Message); }
        }
        qs ??= await Fetch(req);
        if (qs.Count == 0) throw new UserError("Chưa tạo được câu hỏi, con thử lại nhé.");
        lock (_gate)
        {
            var r = Rt(user);
            if (r.Run is { Done: false } open) return View(open);
            r.Run = new QuizRun { Questions = qs, Test = req.Test };
            Event("quiz", user);
            r.PrefetchKey = key;
            r.Prefetch = Task.Run(() => Fetch(req));
            return View(r.Run);
        }
    }

    QuizRun Run(string user, bool test)
    {
        var run = Rt(user).Run;
        if (run == null || run.Done || run.Test != test) throw new UserError("Con chưa mở bài làm.");
        return run;
    }

    void AddWrong(string user, Question q)
    {
        if (!_s.Wrong.TryGetValue(user, out var list)) _s.Wrong[user] = list = [];
        list.RemoveAll(w => w.Key == q.Id);
        list.Add(new WrongItem { Key = q.Id, Q = q });
        if (list.Count > 30) list.RemoveAt(0);
    }

    public object Answer(string user, string id, string? value)
    {
        lock (_gate)
        {
            var run = Run(user, false);
            var q = run.Questions[run.Index];
            if (q.Id != id || run.AnsweredCurrent) throw new UserError("Câu này đã chấm rồi, con bấm Tiếp nhé.");
            var ok = q.Check(value ?? "");
            run.Items.Add(new ResultItem { Correct = ok, Text = q.Text, Given = value ?? "", CorrectText = q.CorrectText(), Lesson = q.Lesson, Section = q.Section, Earned = ok ? 1 : 0, Max = 1 });
            if (ok) run.Score++;
            else AddWrong(user, q);
            run.AnsweredCurrent = true;
            return new { correct = ok, correctText = q.CorrectText(), explain = q.Explain, solution = q.Solution(), score = run.Score };
        }
    }

    public object Next(string user)
    {
        lock (_gate)
        {
            var run = Run(user, false);
            if (!run.AnsweredCurrent) throw new UserError("Con trả lời câu này trước đã.");
            run.Index++;
            run.AnsweredCurrent = false;
            if (!run.Done) return new { done = false, question = run.Questions[run.Index].ToView(run.Index, run.Questions.Count) };
            var p = Profile(user);
            var total = run.Questions.Count;
            var passed = run.Score >= Math.Min(p.PassScore, total);
            Finish(user, run, p, passed, run.Score, run.Score, total, total);
            return new { done = true, score = run.Score, total, passed, unlockMinutes = passed ? p.UnlockMinutes : 0 };
        }
    }

    public void SaveDraft(string user, Dictionary<string, TestAnswer>? answers)
    {
        lock (_gate)
        {
            var run = Run(user, true);
            run.Draft = run.Questions.Where(q => answers?.ContainsKey(q.Id) == true).ToDictionary(q => q.Id, q => TestPaper.Clean(answers![q.Id]));
        }
    }

    public object Submit(string user, Dictionary<string, TestAnswer>? answers)
    {
        lock (_gate)
        {
            var run = Run(user, true);
            var p = Profile(user);
            _s.Wrong.TryGetValue(user, out var bank);
            var items = new List<object>();
            foreach (var q in run.Questions)
            {
                var a = TestPaper.Clean(answers != null && answers.TryGetValue(q.Id, out var given) ? given : null!);
                var m = TestPaper.Grade(q, a);
                run.Items.Add(new ResultItem { Correct = m.Full, Text = q.Text, Given = m.Given, CorrectText = q.CorrectText(), Lesson = q.Lesson, Section = q.Section, Earned = m.Earned, Max = q.Points });
                items.Add(new { id = q.Id, earned = m.Earned, max = q.Points, full = m.Full, given = m.Given, note = m.Note, correctText = q.CorrectText(), explain = q.Explain, solution = q.Solution() });
                if (m.Full) run.Score++;
                var old = q.ReviewOf.Length > 0 ? bank?.FirstOrDefault(w => w.Key == q.ReviewOf) : null;
                if (old != null)
                {
                    // Câu ôn làm đúng thì bỏ câu sai gốc; sai nữa thì sau 3 lần hỏi cũng bỏ.
                    if (m.Full || ++old.Asked >= MaxAsks) bank!.Remove(old);
                }
                else if (!m.Full && q.ReviewOf.Length == 0) AddWrong(user, q);
            }
            var points = run.Items.Sum(i => i.Earned);
            var maxPoints = run.Questions.Sum(q => q.Points);
            var passed = points >= TestPaper.PassPoints(p);
            Finish(user, run, p, passed, points, run.Score, run.Questions.Count, maxPoints);
            run.Index = run.Questions.Count;
            return new { points, maxPoints, passed, unlockMinutes = passed ? p.UnlockMinutes : 0, items };
        }
    }

    void Finish(string user, QuizRun run, ChildProfile p, bool passed, double points, int score, int total, double maxPoints)
    {
        var r = Rt(user);
        r.Last = new LastResult { Score = score, Total = total, Passed = passed, Points = points, MaxPoints = maxPoints };
        // Giờ mới chỉ bắt đầu trừ khi con bấm "Chơi" (play bỏ tạm dừng).
        if (passed) { r.BalanceMs += p.UnlockMinutes * 60_000L; r.Paused = true; }
        r.Run = null;
        if (Paired)
        {
            _s.PendingResults.Add(new ResultReport
            {
                ChildId = p.Id, WinUser = user, Grade = p.Grade, Score = score, Total = total, Items = run.Items,
                Points = points, MaxPoints = maxPoints, Passed = passed, Lesson = p.CurrentLesson, UnlockMinutes = passed ? p.UnlockMinutes : 0,
            });
            if (_s.PendingResults.Count > 200) _s.PendingResults.RemoveAt(0);
        }
        Save();
        _ = SendPending();
    }

    // ----- máy chủ -----

    void Event(string type, string user)
    {
        if (!Paired) return;
        var p = Profile(user);
        _s.PendingEvents.Add(new DeviceEvent { Type = type, WinUser = user, Grade = p.Grade, Lesson = p.CurrentLesson });
        if (_s.PendingEvents.Count > 500) _s.PendingEvents.RemoveAt(0);
        _ = SendPending();
    }

    /// <summary>Gửi kết quả và sự kiện còn đợi; lỗi mạng thì để lần sau.</summary>
    async Task SendPending()
    {
        if (!await _sending.WaitAsync(0)) return;
        try
        {
            await Task.Yield();
            while (true)
            {
                object? next; string path;
                lock (_gate)
                {
                    (next, path) = _s.PendingResults.Count > 0 ? (_s.PendingResults[0], "api/result")
                        : _s.PendingEvents.Count > 0 ? ((object?)_s.PendingEvents[0], "api/event") : (null, "");
                }
                if (next == null) return;
                await _cloud.Post(path, next);
                lock (_gate)
                {
                    if (next is ResultReport rr) _s.PendingResults.Remove(rr); else _s.PendingEvents.Remove((DeviceEvent)next);
                    Save();
                }
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _pf.Log("Chưa gửi được báo cáo: " + e.Message);
        }
        finally { _sending.Release(); }
    }

    /// <summary>Lấy cài đặt và lệnh từ xa, gửi báo cáo còn đợi; gọi khi refresh, sau khi ghép, lúc dịch vụ chạy và mỗi 5 phút.</summary>
    public async Task Sync()
    {
        if (!Paired) return;
        var resp = await _cloud.Post<SyncResponse>("api/sync", new { version = Version });
        lock (_gate)
        {
            foreach (var c in resp.Commands)
            {
                if (c.Type == "unlock") Unlock(c.WinUser, c.Minutes);
                else if (c.Type == "lock") Rt(c.WinUser).Hold = true;
            }
            resp.Commands = [];
            _s.LastSync = resp;
            _s.LastSyncUtc = _now();
            Save();
        }
        await SendPending();
        if (_activity.Take() is { } report)
        {
            try { await _cloud.Post("api/activity", report); }
            catch (Exception) { _activity.Restore(report); throw; }
            finally { lock (_gate) Save(); }
        }
        if (resp.AutoUpdate && await _cloud.Update() is { } u && Newer(u.Version)) await StartUpdate(u);
    }

    public async Task<string> PairLogin(string user, string? email, string? password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) throw new UserError("Nhập email và mật khẩu tài khoản.");
        var pair = await _cloud.Pair(email!.Trim(), password!, Environment.MachineName);
        lock (_gate)
        {
            _s.DeviceId = pair.DeviceId;
            _s.Token = _cloud.Token = pair.Token;
            Save();
        }
        await Sync();
        lock (_gate) return Profile(user).Name;
    }

    // ----- bố mẹ -----

    static string Hash(string password, byte[] salt)
    {
        using var kdf = new Rfc2898DeriveBytes(password, salt, 100_000, HashAlgorithmName.SHA256);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(kdf.GetBytes(32));
    }

    bool PasswordOk(string? password)
    {
        var parts = _s.PasswordHash.Split(':');
        return password != null && parts.Length == 2 && Hash(password, Convert.FromBase64String(parts[0])) == _s.PasswordHash;
    }

    public string ParentLogin(string? password)
    {
        lock (_gate)
        {
            if (_s.PasswordHash.Length == 0) throw new UserError("Máy chưa đặt mật khẩu bố mẹ.");
            var now = _now();
            if (now < _s.Auth.BlockedUntilUtc) throw new UserError(Wait(now));
            if (string.IsNullOrEmpty(password)) throw new UserError("Nhập mật khẩu bố mẹ.");
            if (!PasswordOk(password))
            {
                if (++_s.Auth.FailCount >= MaxFails) { _s.Auth.FailCount = 0; _s.Auth.BlockedUntilUtc = now + BlockFor; }
                Save();
                throw new UserError(now < _s.Auth.BlockedUntilUtc ? Wait(now) : "Sai mật khẩu.");
            }
            _s.Auth.FailCount = 0;
            Save();
            var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            _sessions[token] = now;
            return token;
        }
    }

    string Wait(DateTime now) => $"Nhập sai nhiều lần. Thử lại sau {Math.Ceiling((_s.Auth.BlockedUntilUtc - now).TotalMinutes)} phút.";

    void Auth(string? token)
    {
        var now = _now();
        if (token == null || !_sessions.TryGetValue(token, out var last) || now - last > SessionIdle)
        {
            if (token != null) _sessions.Remove(token);
            throw new UserError("Phiên đăng nhập đã hết, bố mẹ đăng nhập lại nhé.", needLogin: true);
        }
        _sessions[token] = now;
    }

    public void ParentLogout(string? token) { lock (_gate) if (token != null) _sessions.Remove(token); }

    public object GetSettings(string? token)
    {
        lock (_gate)
        {
            Auth(token);
            var names = _users.Keys.Concat(_s.LastSync?.Accounts.Select(a => a.WinUser) ?? []).Where(n => n.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
            return new
            {
                paired = Paired, licensed = _s.LastSync?.Licensed ?? false, licenseUntil = _s.LastSync?.LicenseUntil,
                autoUpdate = _s.LastSync?.AutoUpdate ?? false, version = Version,
                users = names.Select(n => { var st = StateOf(n); st.Profile = Profile(n); return st; }).ToList(),
                @default = _s.LastSync?.Default.Copy().Normalize() ?? new ChildProfile(),
            };
        }
    }

    /// <summary>Lần đầu (chưa có mật khẩu, lúc cài) không cần đăng nhập.</summary>
    public void ChangePassword(string? token, string? newPassword)
    {
        lock (_gate)
        {
            if (_s.PasswordHash.Length > 0) Auth(token);
            if (newPassword == null || newPassword.Length < MinPassword) throw new UserError($"Mật khẩu cần ít nhất {MinPassword} ký tự.");
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            _s.PasswordHash = Hash(newPassword, salt);
            Save();
        }
    }

    void Unlock(string user, int minutes)
    {
        var r = Rt(user);
        r.BalanceMs = Math.Clamp(minutes, 1, 240) * 60_000L;
        r.Hold = r.Paused = false;
        Event("unlock", user);
    }

    public void ParentUnlock(string? token, string caller, int minutes, string? user)
    {
        lock (_gate)
        {
            Auth(token);
            Unlock(string.IsNullOrWhiteSpace(user) ? caller : user!, minutes);
            Save();
        }
    }

    public void ParentLock(string? token, string caller, string? user)
    {
        lock (_gate)
        {
            Auth(token);
            var target = string.IsNullOrWhiteSpace(user) ? caller : user!;
            Rt(target).Hold = true;
            Event("lock", target);
            Save();
        }
    }

    // ----- cập nhật, gỡ cài đặt, hoạt động -----

    bool Newer(string latest) => System.Version.TryParse(latest, out var l) && l > System.Version.Parse(Version);

    async Task<UpdateInfo?> LatestUpdate(string? token)
    {
        lock (_gate) Auth(token);
        if (!Paired) throw new UserError("Máy chưa ghép với tài khoản bố mẹ.");
        return await _cloud.Update();
    }

    public async Task<object> CheckUpdate(string? token)
    {
        var u = await LatestUpdate(token);
        return new { current = Version, latest = u?.Version ?? Version, available = u != null && Newer(u.Version) };
    }

    public async Task<object> ApplyUpdate(string? token)
    {
        var u = await LatestUpdate(token);
        if (u == null || !Newer(u.Version)) throw new UserError("Máy đã có bản mới nhất.");
        await StartUpdate(u);
        return new { started = true };
    }

    /// <summary>Tải bản cập nhật (zip thư mục app), kiểm SHA-256, giải nén vào thư mục dữ liệu rồi chạy --apply-update.</summary>
    async Task StartUpdate(UpdateInfo u)
    {
        var bytes = await _cloud.Download(u.Url);
        using (var sha = SHA256.Create())
            if (!string.Equals(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""), u.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UserError("Bản cập nhật tải về bị lỗi, thử lại sau.");
        var dir = Path.Combine(_pf.DataDir, "update");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        using (var zip = new ZipArchive(new MemoryStream(bytes))) zip.ExtractToDirectory(dir);
        var exe = Path.Combine(dir, "HocTruocChoi.exe");
        if (!File.Exists(exe)) throw new UserError("Bản cập nhật thiếu tệp chương trình.");
        _pf.Log("Cài bản cập nhật " + u.Version);
        _pf.StartUpdate(exe);
    }

    public void Uninstall(string? token, string? password)
    {
        lock (_gate)
        {
            Auth(token);
            if (!PasswordOk(password)) throw new UserError("Sai mật khẩu.");
        }
        _pf.Log("Gỡ cài đặt theo yêu cầu của bố mẹ");
        _pf.StartUninstall();
    }

    public void ReportApps(string user, IEnumerable<(string name, int seconds)> apps)
    {
        var day = _now().ToLocalTime().ToString("yyyy-MM-dd");
        foreach (var (name, seconds) in apps) _activity.AddApp(user, name, day, seconds);
        Save();
    }
}
