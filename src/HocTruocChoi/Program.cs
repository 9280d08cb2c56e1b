/*
 * Dispatches on the first argument to run the Windows service, the lock or parent window, or an
 * installer step. Without a known argument, it opens the parent window when run from the installed
 * path, and otherwise relaunches with elevation or shows setup. Any exception is logged and gives
 * exit code 1.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace HocTruocChoi;

/// <summary>
/// Chooses the window HostForm.Run shows: Lock for --ui, Parent for the installed copy, Setup for
/// installing.
/// </summary>
enum HostMode { Lock, Parent, Setup }

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // With no arguments, mode is empty and falls through to the installed-path check.
        string mode = args.Length > 0 ? args[0] : "";

        try
        {
            switch (mode)
            {
                case "--service":
                    ServiceBase.Run(new LockService());
                    return 0;
                case "--ui":
                    return HostForm.Run(HostMode.Lock);
                case "--parent":
                    return HostForm.Run(HostMode.Parent);
                case "--apply-update":
                    return Installer.ApplyUpdate();
                case "--do-uninstall":
                    return Installer.DoUninstall();
            }

            // nếu đang chạy từ chính chỗ đã cài thì vào giao diện cha mẹ
            if (string.Equals(App.ExePath, App.InstalledExe, StringComparison.OrdinalIgnoreCase))
                return HostForm.Run(HostMode.Parent);

            // còn lại: mở trình cài; nếu chưa có quyền admin thì xin quyền (UAC) rồi thoát
            if (!App.IsAdmin())
            {
                try
                {
                    // runas via shell execute raises the UAC prompt; the elevated copy starts
                    // without arguments and reaches Setup.
                    Process.Start(new ProcessStartInfo(App.ExePath) { UseShellExecute = true, Verb = "runas" });
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // người dùng bấm "Không" ở hộp thoại UAC
                    System.Windows.Forms.MessageBox.Show(
                        "Cần mật khẩu của tài khoản quản trị (bố mẹ) để cài đặt.",
                        "Học xong chơi", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
                return 0;
            }
            return HostForm.Run(HostMode.Setup);
        }
        catch (Exception ex)
        {
            App.Log($"Lỗi ở chế độ '{mode}': {ex}");
            // The service has no desktop, so the message box is skipped there and in
            // non-interactive sessions.
            if (mode != "--service" && Environment.UserInteractive)
                System.Windows.Forms.MessageBox.Show("Có lỗi: " + ex.Message, "Học xong chơi",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
    }
}
