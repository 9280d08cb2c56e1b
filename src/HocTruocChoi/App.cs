using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using HocTruocChoi.Core;

namespace HocTruocChoi;

static class App
{
    static readonly object LogGate = new();

    /// <summary>Đường dẫn exe đang chạy (dưới Mono tiến trình là mono, nên lấy từ assembly).</summary>
    public static string ExePath { get; } = Assembly.GetEntryAssembly()?.Location ?? typeof(App).Assembly.Location;
    public static string InstallDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HocTruocChoi");
    public static string InstalledExe { get; } = Path.Combine(InstallDir, "HocTruocChoi.exe");
    public static string DataDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HocTruocChoi");
    public static string ServerUrl => ConfigurationManager.AppSettings["ServerUrl"] ?? "http://127.0.0.1:5080/";

    public static bool IsAdmin()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static void Log(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Process.GetCurrentProcess().Id}] {message}{Environment.NewLine}";
        lock (LogGate)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(Path.Combine(DataDir, "log.txt"), line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Người dùng thường không ghi được vào thư mục chung: ghi vào thư mục tạm.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "HocTruocChoi.log"), line);
            }
        }
    }

    /// <summary>Chạy một exe .NET của app; dưới Mono phải chạy qua mono.</summary>
    public static Process Start(string exe, string args)
    {
        var mono = Type.GetType("Mono.Runtime") != null;
        return Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\" {args}" : args) { UseShellExecute = false, CreateNoWindow = true })!;
    }
}

/// <summary>Những gì engine cần từ Windows: nhật ký, thư mục dữ liệu, chạy bản cập nhật và trình gỡ.</summary>
sealed class AppPlatform : IPlatform
{
    public string DataDir => App.DataDir;
    public void Log(string message) => App.Log(message);
    public void StartUpdate(string exePath) => App.Start(exePath, "--apply-update");

    // Trình gỡ xoá cả thư mục cài đặt, nên chạy từ một bản sao trong thư mục tạm.
    public void StartUninstall()
    {
        var dir = Path.Combine(Path.GetTempPath(), "HocTruocChoi-uninstall");
        Installer.CopyDir(Path.GetDirectoryName(App.ExePath)!, dir);
        App.Start(Path.Combine(dir, Path.GetFileName(App.ExePath)), "--do-uninstall");
    }
}

enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

static class ApplicationDpi
{
    // net48 không có SetHighDpiMode. Mục DpiAwareness trong App.config làm Mono không đọc được
    // App.config, nên đặt mức DPI cho tiến trình qua user32 như WinForms mới làm.
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => Native.SetDpiAwareness(mode switch
        {
            HighDpiMode.DpiUnaware => -1, HighDpiMode.SystemAware => -2, HighDpiMode.PerMonitor => -3,
            HighDpiMode.PerMonitorV2 => -4, _ => -5,
        });
    }
}
