using System.Diagnostics;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using HocTruocChoi.Core;
using Microsoft.Win32;

namespace HocTruocChoi;

/// <summary>
/// Trình cài (chế độ setup, chưa có dịch vụ): ghép máy với tài khoản, đặt mật khẩu bố mẹ, chép app
/// vào Program Files, tạo và chạy dịch vụ, thêm khoá Run để mỗi lần đăng nhập mở màn hình khoá.
/// Cũng chạy --apply-update và --do-uninstall.
/// </summary>
sealed class Installer
{
    const string ServiceName = "HocTruocChoi";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    readonly LockEngine _engine;
    readonly CommandHandler _handler;

    public Installer() : this(new AppPlatform(), App.ServerUrl) { }

    public Installer(IPlatform pf, string serverUrl)
    {
        _engine = new LockEngine(pf, serverUrl);
        _handler = new CommandHandler(_engine, pf);
    }

    /// <summary>Trả lời theo đúng dạng của CommandHandler.</summary>
    public async Task<string> Handle(JsonObject req)
    {
        var id = req["id"]?.DeepClone();
        var cmd = (string?)req["cmd"];
        if (cmd == "pairLogin") return await _handler.Handle(req.ToJsonString(), Environment.UserName);
        if (cmd != "install") return Reply(id, false, "Lệnh không hợp lệ");
        try
        {
            var password = (req["args"] as JsonObject)?["password"] is JsonValue v && v.TryGetValue<string>(out var p) ? p : null;
            // Cài lại trên máy đã có mật khẩu: mật khẩu nhập phải là mật khẩu cũ.
            try { _engine.ChangePassword(null, password); }
            catch (UserError e) when (e.NeedLogin) { _engine.ChangePassword(_engine.ParentLogin(password), password); }
            await Task.Run(Install);
            return Reply(id, true, null);
        }
        catch (UserError e) { return Reply(id, false, e.Message); }
        catch (Exception e)
        {
            App.Log("Cài đặt lỗi: " + e);
            return Reply(id, false, "Cài đặt chưa xong: " + e.Message);
        }
    }

    static string Reply(JsonNode? id, bool ok, string? error) =>
        JsonSerializer.Serialize(new { id, ok, data = (object?)null, error, needLogin = false }, Json.Opt);

    void Install()
    {
        StopService();
        // Dịch vụ cũ vừa ghi trạng thái của nó lúc dừng: ghi lại trạng thái mới (ghép máy, mật khẩu).
        _engine.Save();
        CopyDir(Path.GetDirectoryName(App.ExePath)!, App.InstallDir);
        if (!ServiceExists()) Sc($"create {ServiceName} binPath= \"\\\"{App.InstalledExe}\\\" --service\" start= auto DisplayName= \"Học xong chơi\"");
        using (var run = Registry.LocalMachine.CreateSubKey(RunKey)) run.SetValue(ServiceName, $"\"{App.InstalledExe}\" --ui");
        using var sc = new ServiceController(ServiceName);
        sc.Start();
        App.Log("Đã cài vào " + App.InstallDir);
    }

    /// <summary>Chạy từ thư mục bản cập nhật đã giải nén: dừng dịch vụ, chép đè, chạy lại.</summary>
    public static int ApplyUpdate()
    {
        StopService();
        CopyDir(Path.GetDirectoryName(App.ExePath)!, App.InstallDir);
        using (var sc = new ServiceController(ServiceName)) sc.Start();
        App.Log("Đã cập nhật từ " + Path.GetDirectoryName(App.ExePath));
        return 0;
    }

    /// <summary>Chạy từ bản sao trong thư mục tạm: xoá dịch vụ, khoá Run, dữ liệu và thư mục cài.</summary>
    public static int DoUninstall()
    {
        StopService();
        if (ServiceExists()) Sc($"delete {ServiceName}");
        using (var run = Registry.LocalMachine.OpenSubKey(RunKey, true)) run?.DeleteValue(ServiceName, false);
        // Màn hình khoá của các user còn giữ exe trong thư mục cài.
        foreach (var p in Process.GetProcessesByName("HocTruocChoi").Where(p => p.Id != Process.GetCurrentProcess().Id))
            try { p.Kill(); p.WaitForExit(5000); } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        App.Log("Gỡ cài đặt");
        foreach (var dir in new[] { App.DataDir, App.InstallDir })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        return 0;
    }

    /// <summary>Chép cả thư mục; tệp đang chạy không ghi đè được thì đổi tên nó rồi chép.</summary>
    public static void CopyDir(string from, string to)
    {
        if (string.Equals(Path.GetFullPath(from).TrimEnd('\\', '/'), Path.GetFullPath(to).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return;
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, f.Substring(from.TrimEnd('\\', '/').Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            try { File.Copy(f, dest, true); }
            catch (IOException)
            {
                var old = dest + ".old";
                if (File.Exists(old)) File.Delete(old);
                File.Move(dest, old);
                File.Copy(f, dest, true);
            }
        }
    }

    static bool ServiceExists() => ServiceController.GetServices().Any(s => s.ServiceName == ServiceName);

    static void StopService()
    {
        if (!ServiceExists()) return;
        using var sc = new ServiceController(ServiceName);
        if (sc.Status == ServiceControllerStatus.Stopped) return;
        sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
    }

    static void Sc(string args)
    {
        using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), args) { UseShellExecute = false, CreateNoWindow = true })!;
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"sc {args.Split(' ')[0]} lỗi {p.ExitCode}");
    }
}
