using System.Runtime.InteropServices;

namespace HocTruocChoi;

/// <summary>
/// Hook bàn phím mức thấp: khi bật, nuốt các phím thoát khỏi màn hình khoá
/// (phím Windows, Alt+Tab, Alt+Esc, Ctrl+Esc, Alt+F4).
/// </summary>
sealed class KeyBlocker : IDisposable
{
    const int VK_TAB = 0x09, VK_ESCAPE = 0x1B, VK_F4 = 0x73, VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_CONTROL = 0x11;
    const uint LLKHF_ALTDOWN = 0x20;
    // Giữ delegate trong trường để GC không thu khi Windows còn gọi.
    readonly Native.LowLevelKeyboardProc _proc;
    nint _hook;

    public KeyBlocker() => _proc = Hook;

    public void Enable()
    {
        if (_hook != 0) return;
        _hook = Native.SetWindowsHookEx(_proc);
    }

    public void Disable()
    {
        if (_hook == 0) return;
        Native.UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    public void Dispose() => Disable();

    nint Hook(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var k = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            var alt = (k.flags & LLKHF_ALTDOWN) != 0;
            var block = k.vkCode is VK_LWIN or VK_RWIN
                || (alt && k.vkCode is VK_TAB or VK_ESCAPE or VK_F4)
                || (k.vkCode == VK_ESCAPE && Native.KeyDown(VK_CONTROL));
            if (block) return 1;
        }
        return Native.CallNextHookEx(_hook, code, wParam, lParam);
    }
}
