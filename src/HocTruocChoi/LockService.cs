using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using HocTruocChoi.Core;

namespace HocTruocChoi;

/// <summary>
/// Dịch vụ Windows "HocTruocChoi": giữ engine, mở pipe cho các cửa sổ, trừ giờ chơi mỗi giây và
/// đồng bộ với máy chủ mỗi 5 phút.
/// </summary>
sealed class LockService : ServiceBase
{
    const string PipeName = "HocTruocChoi.v1";
    readonly CancellationTokenSource _stop = new();
    LockEngine? _engine;
    CommandHandler? _handler;
    System.Threading.Timer? _tick, _sync;

    public LockService() => ServiceName = "HocTruocChoi";

    protected override void OnStart(string[] args)
    {
        var pf = new AppPlatform();
        _engine = new LockEngine(pf, App.ServerUrl);
        _handler = new CommandHandler(_engine, pf);
        App.Log($"Dịch vụ chạy, bản {_engine.Version}, máy chủ {App.ServerUrl}");
        _tick = new System.Threading.Timer(_ => Tick(), null, 1000, 1000);
        _sync = new System.Threading.Timer(_ => _ = Sync(), null, TimeSpan.Zero, LockEngine.SyncEvery);
        _ = Task.Run(Listen);
    }

    protected override void OnStop()
    {
        _stop.Cancel();
        _tick?.Dispose();
        _sync?.Dispose();
        try { _engine?.Save(); } catch (Exception e) { App.Log("Không lưu được trạng thái: " + e.Message); }
        App.Log("Dịch vụ dừng");
    }

    void Tick()
    {
        try { _engine!.Tick(); }
        catch (Exception e) { App.Log("Lỗi khi trừ giờ: " + e.Message); }
    }

    async Task Sync()
    {
        try { await _engine!.Sync(); }
        catch (Exception e) { App.Log("Chưa đồng bộ được: " + e.Message); }
    }

    static PipeSecurity Security()
    {
        var ps = new PipeSecurity();
        ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return ps;
    }

    /// <summary>Mỗi kết nối một instance pipe; chờ kết nối mới ngay khi có một kết nối.</summary>
    async Task Listen()
    {
        while (!_stop.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, Security());
            }
            catch (Exception e) when (e is PlatformNotSupportedException or NotImplementedException or NotSupportedException)
            {
                App.Log("Pipe chỉ chạy trên Windows, cửa sổ không nói chuyện được với dịch vụ ở đây: " + e.Message);
                return;
            }
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
                _ = Task.Run(() => Serve(pipe));
            }
            catch (OperationCanceledException) { pipe.Dispose(); }
            catch (Exception e)
            {
                pipe.Dispose();
                App.Log("Lỗi pipe: " + e.Message);
                await Task.Delay(1000);
            }
        }
    }

    async Task Serve(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                // Windows chỉ cho biết người gọi sau khi đã đọc từ pipe.
                var line = await PipeIo.ReadLine(pipe, _stop.Token);
                if (line == null) return;
                var user = CallerName(pipe);
                var fromUi = FromInstalledExe(pipe);
                for (; line != null; line = await PipeIo.ReadLine(pipe, _stop.Token))
                    await PipeIo.WriteLine(pipe, await _handler!.Handle(line, user, fromUi), _stop.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { App.Log("Lỗi kết nối pipe: " + e.Message); }
        }
    }

    /// <summary>
    /// Tên người dùng Windows của cửa sổ, ở mức Identification mà PipeClient cho phép; đọc tên khi đã
    /// thôi mạo danh, bỏ phần trước dấu \.
    /// </summary>
    static string CallerName(NamedPipeServerStream pipe)
    {
        WindowsIdentity? id = null;
        pipe.RunAsClient(() => id = WindowsIdentity.GetCurrent(TokenAccessLevels.Query));
        using (id)
        {
            var name = id!.Name;
            return name.Substring(name.LastIndexOf('\\') + 1);
        }
    }

    /// <summary>Chỉ màn hình khoá (exe đã cài) mới được gửi lệnh activity.</summary>
    static bool FromInstalledExe(NamedPipeServerStream pipe)
    {
        if (!Native.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid)) return false;
        try
        {
            using var p = Process.GetProcessById((int)pid);
            return string.Equals(p.MainModule?.FileName, App.InstalledExe, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }
}
