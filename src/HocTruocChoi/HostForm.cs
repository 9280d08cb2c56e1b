using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace HocTruocChoi;

sealed class HostForm : Form
{
    const string Origin = "https://app.local";
    static readonly TimeSpan GiveUpAfter = TimeSpan.FromSeconds(30);
    readonly HostMode _mode;
    readonly WebView2 _web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(0xF7, 0xF1, 0xE3) };
    readonly PipeClient _pipe = new();
    readonly KeyBlocker _keys = new();
    readonly List<Form> _covers = [];
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    AppWatch? _apps;
    PlayBadge? _badge;
    Installer? _installer;
    bool _hold;
    DateTime _holdUntil;
    bool _warned;
    int _lastRemaining;
    bool _allowClose;
    bool _ready;
    bool _polling;
    DateTime _lastContact = DateTime.UtcNow;
    DateTime _stealLogAt;

    // --- single instance -------------------------------------------------

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindowW(string? cls, string title);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int cmd);

    public static int Run(HostMode mode)
    {
        switch (mode)
        {
            case HostMode.Lock:
                // Lock mode exits silently if another lock instance holds the mutex, without
                // activating it. The mutex stays owned for the whole message loop.
                using (var mutex = new Mutex(true, @"Local\HocTruocChoi.UI", out var lockFree))
                    return lockFree ? RunForm(mode) : 0;
        }
        var name = mode == HostMode.Setup ? @"Local\HocTruocChoi.Setup" : @"Local\HocTruocChoi.Parent";
        using var m = new Mutex(true, name, out var firstInstance);
        if (!firstInstance)
        {
            var title = mode == HostMode.Setup ? "Cài đặt – Học xong chơi" : "Học xong chơi (bố mẹ)";
            // The lookup is by exact title, so these strings must match those set in the
            // constructor.
            var h = FindWindowW(null, title);
            // 9 is SW_RESTORE, which brings the already-running window back from minimized before
            // it is focused.
            if (h != 0) { ShowWindow(h, 9); Native.SetForegroundWindow(h); }
            return 0;
        }
        return RunForm(mode);
    }

    static int RunForm(HostMode mode)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var form = new HostForm(mode);
        Application.Run(form);
        return 0;
    }

    HostForm(HostMode mode)
    {
        _mode = mode;
        Text = mode == HostMode.Setup ? "Cài đặt – Học xong chơi" : mode == HostMode.Parent ? "Học xong chơi (bố mẹ)" : "Học xong chơi";
        Icon = Icon.ExtractAssociatedIcon(App.ExePath);
        BackColor = Color.FromArgb(0xF7, 0xF1, 0xE3);
        Controls.Add(_web);

        if (mode == HostMode.Lock)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen!.Bounds;
            TopMost = true;
            ShowInTaskbar = false;
        }
        else
        {
            StartPosition = FormStartPosition.CenterScreen;
            var wa = Screen.PrimaryScreen!.WorkingArea;
            Size = new Size(Math.Min(1100, wa.Width - 40), Math.Min(820, wa.Height - 40));
            MinimumSize = new Size(720, 560);
        }
        if (mode == HostMode.Setup) _installer = new Installer();

        Load += async (_, _) => await InitWeb();
        FormClosing += OnClosing;
        _timer.Tick += async (_, _) => await Poll();
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            if (_mode == HostMode.Lock) cp.ExStyle |= 0x00000080;   // WS_EX_TOOLWINDOW
            return cp;
        }
    }

    void OnClosing(object? s, FormClosingEventArgs e)
    {
        // The lock screen ignores user closes (e.g. Alt+F4).
        if (_mode == HostMode.Lock && !_allowClose && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
        _keys.Dispose();
        _timer.Stop();
        _apps?.Dispose();
        _badge?.Dispose();
        foreach (var f in _covers) f.Dispose();
    }

    async Task InitWeb()
    {
        var uid = _mode == HostMode.Setup ? "wv-setup" : _mode == HostMode.Parent ? "wv-parent" : "wv-lock";
        // Setup keeps its browser data under the temp folder. The other modes keep it per user
        // under local app data, with each mode in its own folder so instances don't share a locked
        // profile.
        var data = _mode == HostMode.Setup
            ? Path.Combine(Path.GetTempPath(), "HocTruocChoi", uid)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HocTruocChoi", uid);
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            App.Log("WebView2 lỗi: " + ex);
            if (_mode != HostMode.Lock)
                MessageBox.Show(ex is WebView2RuntimeNotFoundException
                    ? "Máy thiếu Microsoft Edge WebView2. Cài từ trang Microsoft rồi chạy lại."
                    : "Không mở được giao diện. Đóng các cửa sổ của app rồi mở lại (hoặc khởi động lại máy).", Text);
            // A lock window without its page would stay blank and topmost; exit as after a browser crash.
            else { _allowClose = true; Application.Exit(); }
            return;
        }

        var core = _web.CoreWebView2;
        var s = core.Settings;
        s.AreDevToolsEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsZoomControlEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsPinchZoomEnabled = false;

        // Every request to the in-app origin is answered from embedded resources, not the network.
        core.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += ServeResource;
        // Only pages from the in-app origin may load. The trailing slash stops look-alike hosts
        // such as app.local.evil from matching.
        core.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal)) e.Cancel = true; };
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.WebMessageReceived += OnMessage;
        // If the browser process dies, the lock window would otherwise stay blank and topmost.
        // Exiting lets the lock be shown again when the program is next started.
        core.ProcessFailed += (_, _) => { if (_mode == HostMode.Lock) { _allowClose = true; Application.Exit(); } };

        var page = _mode == HostMode.Setup ? "setup" : _mode == HostMode.Parent ? "parent" : "lock";
        core.Navigate(Origin + "/index.html?mode=" + page);
        _ready = true;

        if (_mode == HostMode.Lock)
        {
            _apps = new AppWatch();
            _badge = new PlayBadge(async () => { try { await _pipe.Request("{\"id\":0,\"cmd\":\"pause\"}"); await Poll(); } catch (Exception) { } });
        }
        if (_mode != HostMode.Setup)
        {
            _timer.Start();
            await Poll();
        }
    }

    void ServeResource(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        if (path.Length == 0) path = "index.html";
        var asm = Assembly.GetExecutingAssembly();
        // The path comes straight from the URL. Manifest names must therefore be "web/" plus the
        // exact relative path, and an unknown name returns 404.
        var stream = asm.GetManifestResourceStream("web/" + path);
        if (stream is null)
        {
            e.Response = _web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        var mime = Path.GetExtension(path) switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".woff2" => "font/woff2",
            _ => "application/octet-stream",
        };
        e.Response = _web.CoreWebView2.Environment.CreateWebResourceResponse(stream, 200, "OK",
            $"Content-Type: {mime}\r\nContent-Security-Policy: default-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:");
    }

    // --- messages from page ----------------------------------------------

    async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Ignores messages from any frame outside the in-app origin.
        if (!e.Source.StartsWith(Origin + "/", StringComparison.Ordinal)) return;
        JsonObject req;
        try { req = JsonNode.Parse(e.WebMessageAsJson) as JsonObject ?? new(); }
        catch (JsonException) { return; }

        string resp;
        // Local commands are handled in the window and get no reply.
        if (req["local"] is JsonValue lv && lv.TryGetValue(out bool local) && local)
        {
            HandleLocal((string?)req["cmd"], req["args"] as JsonObject);
            return;
        }
        if (_mode == HostMode.Setup)
        {
            resp = await _installer!.Handle(req);
        }
        else
        {
            try { resp = await _pipe.Request(req.ToJsonString()); }
            catch (Exception ex)
            {
                App.Log("Không nói chuyện được với dịch vụ: " + ex.Message);
                // The reply keeps the request's id so the page can match the error to its call. If
                // the id is not an int, GetValue throws out of this async void handler.
                resp = JsonSerializer.Serialize(new { id = req["id"]?.GetValue<int>(), ok = false, error = "App chưa sẵn sàng, thử lại sau ít giây." });
            }
        }
        if (_ready) _web.CoreWebView2.PostWebMessageAsJson(resp);
    }

    void HandleLocal(string? cmd, JsonObject? args)
    {
        switch (cmd)
        {
            case "hold":
                _hold = args?["on"] is JsonValue v && v.TryGetValue(out bool on) && on;
                _holdUntil = DateTime.UtcNow.AddSeconds(30);
                break;
            case "close":
                // The lock screen can't be closed from the page.
                if (_mode == HostMode.Lock) break;
                Close();
                break;
            case "power":
                var restart = args?["restart"] is JsonValue rv && rv.TryGetValue(out bool r) && r;
                try
                {
                    var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), restart ? "/r /t 0" : "/s /t 0")
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                    };
                    using var p = Process.Start(psi)!;
                    // A non-zero exit code within 5 seconds is reported to the page. A timeout is
                    // taken as success.
                    if (p.WaitForExit(5000) && p.ExitCode != 0) throw new InvalidOperationException("mã lỗi " + p.ExitCode);
                }
                catch (Exception ex)
                {
                    App.Log("Tắt máy lỗi: " + ex.Message);
                    _web.CoreWebView2?.PostWebMessageAsJson(@"{""event"":""powerFail""}");
                }
                break;
        }
    }

    // --- lock loop ---------------------------------------------------------

    async Task Poll()
    {
        // Timer ticks, the badge's pause callback and InitWeb can all call Poll. This flag drops
        // overlapping calls instead of queueing them. The check and the set run on the UI thread,
        // so no lock is needed.
        if (_polling) return;
        _polling = true;
        try
        {
            string resp;
            try { resp = await _pipe.Request("{\"id\":0,\"cmd\":\"state\"}"); }
            catch (Exception ex)
            {
                _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { @event = "svc", err = ex.GetType().Name + ": " + ex.Message }));
                if (_mode == HostMode.Lock)
                {
                    // Stay locked while the service may still exist; only hide once
                    // there has been no contact for GiveUpAfter and it is not running.
                    if (DateTime.UtcNow - _lastContact >= GiveUpAfter && !ServiceRunning())
                    {
                        if (Visible) { App.Log("Dịch vụ không chạy quá 30 giây → tạm ẩn màn hình khoá: " + ex.Message); HideUnlocked(); }
                    }
                    else ShowLocked(true);
                }
                return;
            }
            // Only a successful round trip refreshes contact. A reply that later fails to parse
            // still counts, because the service answered.
            _lastContact = DateTime.UtcNow;

            using var doc = JsonDocument.Parse(resp);
            var root = doc.RootElement;
            if (!root.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.Object) return;
            _web.CoreWebView2?.PostWebMessageAsJson("{\"event\":\"state\",\"data\":" + d.GetRawText() + "}");

            if (_mode != HostMode.Lock) return;
            var locked = d.GetProperty("locked").GetBoolean();
            var remaining = d.GetProperty("remainingSec").GetInt32();
            var warn = d.GetProperty("warnSec").GetInt32();

            // The badge treats an active hold like a lock.
            _badge?.Update(locked || (_hold && DateTime.UtcNow < _holdUntil), remaining);

            // Tells the page when it is coming back from hidden, so it can reset before
            // reappearing.
            if (locked) { _warned = false; if (!Visible) _web.CoreWebView2?.PostWebMessageAsJson("{\"event\":\"relock\"}"); ShowLocked(); }
            else
            {
                // A jump of more than 5 seconds means time was added back, so the warning can fire
                // again. For example, going from 30 to 600 remaining re-arms it, while normal
                // countdown by 1 per tick does not.
                if (remaining > _lastRemaining + 5) _warned = false; // timer restored
                // A page-requested hold keeps the lock screen up without blocking keys, for at
                // most 30 seconds after the last hold message.
                if (_hold && DateTime.UtcNow < _holdUntil) ShowLocked(false);
                else { _hold = false; HideUnlocked(); }

                // Warns once per run-down, only while time is left and inside the warn window. A
                // warnSec of 0 disables the warning.
                if (!_warned && warn > 0 && remaining <= warn && remaining > 0)
                {
                    _warned = true;
                    // Rounds up to whole minutes with a floor of 1. For example, 61 seconds shows
                    // 2 and 20 seconds shows 1.
                    WarnToast.Show($"Còn {Math.Max(1, (int)Math.Ceiling(remaining / 60.0))} phút nữa là hết giờ chơi. Con lưu bài/game lại nhé!");
                }
            }
            _lastRemaining = remaining;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { /* skip a bad frame */ }
        finally { _polling = false; }
    }

    // Stopped, paused or missing counts as not running; any other error counts as running.
    static bool ServiceRunning()
    {
        try
        {
            using var sc = new ServiceController("HocTruocChoi");
            var st = sc.Status;
            return st != ServiceControllerStatus.Stopped && st != ServiceControllerStatus.Paused;
        }
        catch (InvalidOperationException e) when (e.InnerException is System.ComponentModel.Win32Exception w && w.NativeErrorCode == 1060) { return false; }
        catch (Exception) { return true; }
    }

    void ShowLocked(bool keepKeys = true)
    {
        if (keepKeys) _keys.Enable(); else _keys.Disable();
        // Show precedes the foreground check so Handle refers to a visible window.
        if (!Visible) Show();
        // Reapplied on every show because screens may have changed since the last one.
        Bounds = Screen.PrimaryScreen!.Bounds;
        TopMost = true;
        CoverOtherScreens(true);
        var fg = Native.GetForegroundWindow();
        if (fg != Handle)
        {
            LogStealer(fg);
            Activate();
            Native.SetForegroundWindow(Handle);
            _web.Focus();
        }
    }

    // Logs which process took the foreground, at most once a minute.
    void LogStealer(nint fg)
    {
        // A zero handle means no foreground window, and nothing is logged.
        if (fg == 0 || DateTime.UtcNow - _stealLogAt < TimeSpan.FromMinutes(1)) return;
        _stealLogAt = DateTime.UtcNow;
        try
        {
            Native.GetWindowThreadProcessId(fg, out var pid);
            using var p = Process.GetProcessById((int)pid);
            App.Log($"Màn hình khoá bị cửa sổ khác giành: {p.ProcessName} (pid {pid})");
        }
        catch (Exception) { App.Log("Màn hình khoá bị cửa sổ khác giành (không rõ tiến trình)"); }
    }

    void HideUnlocked()
    {
        _keys.Disable();
        CoverOtherScreens(false);
        if (Visible) Hide();
    }

    void CoverOtherScreens(bool on)
    {
        if (!on) { foreach (var f in _covers) f.Hide(); return; }
        var others = Screen.AllScreens.Where(s => !s.Primary).ToList();
        // Cover forms are created lazily and reused. Extra ones are hidden rather than disposed
        // when screens are removed.
        while (_covers.Count < others.Count)
            _covers.Add(new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Color.FromArgb(0x1F, 0x2A, 0x26), TopMost = true, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual });
        for (int i = 0; i < _covers.Count; i++)
        {
            if (i < others.Count)
            {
                _covers[i].Bounds = others[i].Bounds;
                // Owned by the lock form, so the covers stay above other windows with it.
                if (!_covers[i].Visible) _covers[i].Show(this);
            }
            else _covers[i].Hide();
        }
    }
}

sealed class PipeClient
{
    readonly SemaphoreSlim _gate = new(1, 1);
    NamedPipeClientStream? _p;

    public async Task<string> Request(string json)
    {
        // One request at a time, because the protocol is one line out and one line back on a
        // shared pipe. Interleaved writes from OnMessage and Poll would pair replies with the
        // wrong request.
        await _gate.WaitAsync();
        try
        {
            // Makes at most two attempts. An IOException on the first drops the dead pipe and
            // reconnects once; a second failure propagates, and the final throw is reached only if
            // both attempts end without a result.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    if (_p is null || !_p.IsConnected) await Connect();
                    // The 150-second budget covers both the write and the read of one attempt. A
                    // service that never replies therefore holds the gate that long.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(150));
                    await PipeIo.WriteLine(_p!, json, cts.Token);
                    return await PipeIo.ReadLine(_p!, cts.Token) ?? throw new IOException("Dịch vụ đóng kết nối");
                }
                catch (IOException) when (attempt == 0) { _p?.Dispose(); _p = null; }
            }
            throw new IOException("Không kết nối được dịch vụ");
        }
        finally { _gate.Release(); }
    }

    // Connects with identification-level impersonation and accepts only a
    // server running in session 0 (the service).
    async Task Connect()
    {
        _p?.Dispose();
        // Identification level lets the server learn the caller's identity without acting as the
        // caller. Requesting only read, write and read-attributes access keeps the handle narrow.
        var p = new NamedPipeClientStream(".", "HocTruocChoi.v1",
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes,
            PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Identification, HandleInheritability.None);
        await p.ConnectAsync(1500);
        // Reject any pipe server not running in session 0, so a same-named pipe created by a
        // process in the user's session can't answer as the service. The check fails closed when
        // the session id can't be read.
        if (!Native.GetNamedPipeServerSessionId(p.SafePipeHandle.DangerousGetHandle(), out var sid) || sid != 0)
        {
            p.Dispose();
            throw new IOException($"Đầu bên kia không phải dịch vụ của app (phiên {sid})");
        }
        _p = p;
    }
}

sealed class WarnToast : Form
{
    static WarnToast? _current;
    /// <summary>
    /// Only one toast exists at a time; a new warning replaces the old one.
    /// </summary>
    public static void Show(string text) { _current?.Close(); _current = new WarnToast(text); _current.Show(); }

    WarnToast(string text) {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(0x1F, 0x6F, 0x5C);
            ForeColor = Color.White;
            Padding = new Padding(18);
            var wa = Screen.PrimaryScreen!.WorkingArea;
            Size = new Size(420, 120);
            Location = new Point(wa.Right - Width - 20, wa.Bottom - Height - 20);
            Controls.Add(new Label { Text = "⏰ " + text, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });
            var t = new System.Windows.Forms.Timer { Interval = 15000 };
            // Auto-closes after 15 seconds. The timer disposes itself first so it fires only once.
            t.Tick += (_, _) => { t.Dispose(); Close(); };
            t.Start();
            Click += (_, _) => Close();
    }

    /// <summary>
    /// Shown without taking focus, so it doesn't steal input from a game or the lock screen.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= 0x08000000 | 0x00000080; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
            return cp;
        }
    }
}
