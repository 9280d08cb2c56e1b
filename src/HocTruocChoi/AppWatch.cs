using System.Diagnostics;
using System.Text.Json;

namespace HocTruocChoi;

/// <summary>
/// Mỗi giây xem app nào đang ở trước, cộng giây theo tên tiến trình, và khoảng mỗi phút gửi
/// lệnh activity cho dịch vụ qua pipe riêng.
/// </summary>
sealed class AppWatch : IDisposable
{
    readonly PipeClient _pipe = new();
    readonly Dictionary<string, int> _seconds = new(StringComparer.OrdinalIgnoreCase);
    readonly System.Threading.Timer _timer;
    int _ticks, _sending;

    public AppWatch() => _timer = new System.Threading.Timer(_ => Sample(), null, 1000, 1000);

    void Sample()
    {
        try
        {
            var fg = Native.GetForegroundWindow();
            if (fg != 0)
            {
                Native.GetWindowThreadProcessId(fg, out var pid);
                using var p = Process.GetProcessById((int)pid);
                lock (_seconds) _seconds[p.ProcessName] = _seconds.TryGetValue(p.ProcessName, out var s) ? s + 1 : 1;
            }
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { /* tiến trình vừa thoát */ }
        if (++_ticks % 60 == 0) _ = Send();
    }

    async Task Send()
    {
        if (Interlocked.Exchange(ref _sending, 1) == 1) return;
        try
        {
            List<KeyValuePair<string, int>> apps;
            lock (_seconds) apps = _seconds.OrderByDescending(a => a.Value).Take(20).ToList();
            if (apps.Count == 0) return;
            var req = JsonSerializer.Serialize(new { id = 0, cmd = "activity", args = new { apps = apps.Select(a => new { name = a.Key, seconds = a.Value }) } });
            await _pipe.Request(req);
            // Chỉ bỏ phần đã gửi; gửi lỗi thì giữ lại cho lần sau.
            lock (_seconds)
                foreach (var a in apps)
                    if ((_seconds[a.Key] -= a.Value) <= 0) _seconds.Remove(a.Key);
        }
        catch (Exception e) { App.Log("Không gửi được hoạt động: " + e.Message); }
        finally { Interlocked.Exchange(ref _sending, 0); }
    }

    public void Dispose() => _timer.Dispose();
}
