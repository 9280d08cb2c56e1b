using System.Text.Json;

namespace HocTruocChoi.Core;

public static class Json
{
    // camelCase khi ghi, không phân biệt hoa thường khi đọc.
    public static readonly JsonSerializerOptions Opt = new(JsonSerializerDefaults.Web);
}

/// <summary>Lỗi hiển thị được cho người dùng; needLogin bảo trang quay về màn đăng nhập.</summary>
public sealed class UserError(string message, bool needLogin = false) : Exception(message)
{
    public bool NeedLogin { get; } = needLogin;
}

/// <summary>Những gì engine cần từ hệ điều hành; app cài đặt nó.</summary>
public interface IPlatform
{
    void Log(string message);
    string DataDir { get; }
    /// <summary>Chạy exe của bản cập nhật đã giải nén với --apply-update.</summary>
    void StartUpdate(string exePath);
    /// <summary>Chạy --do-uninstall.</summary>
    void StartUninstall();
}
