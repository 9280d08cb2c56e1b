using System.Runtime.InteropServices;

namespace HocTruocChoi;

/// <summary>
/// Các hàm Windows mà cửa sổ, khoá phím, AppWatch và pipe cần. Ngoài Windows (Mono) không có
/// user32: khi đó hàm trả về giá trị rỗng thay vì làm sập cửa sổ.
/// </summary>
static class Native
{
    public const int WH_KEYBOARD_LL = 13;
    public delegate nint LowLevelKeyboardProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint extra; }

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")] static extern bool SetForegroundWindowW(nint h);
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")] static extern nint GetForegroundWindowW();
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] static extern uint GetWindowThreadProcessIdW(nint h, out uint pid);
    [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeServerSessionId", SetLastError = true)] static extern bool ServerSessionId(nint pipe, out uint id);
    [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeClientProcessId", SetLastError = true)] static extern bool ClientProcessId(nint pipe, out uint id);
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)] static extern nint SetHook(int id, LowLevelKeyboardProc proc, nint module, uint thread);
    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")] static extern bool Unhook(nint hook);
    [DllImport("user32.dll", EntryPoint = "CallNextHookEx")] static extern nint CallNext(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")] static extern short KeyState(int vk);
    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")] static extern bool DpiContext(nint context);
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)] static extern nint ModuleHandle(string? name);

    static bool Missing(Exception e) => e is DllNotFoundException or EntryPointNotFoundException;

    public static bool SetForegroundWindow(nint h) { try { return SetForegroundWindowW(h); } catch (Exception e) when (Missing(e)) { return false; } }
    public static nint GetForegroundWindow() { try { return GetForegroundWindowW(); } catch (Exception e) when (Missing(e)) { return 0; } }

    public static bool SetDpiAwareness(nint context)
    {
        try { return DpiContext(context); }
        catch (Exception e) when (Missing(e)) { return false; }
    }

    public static uint GetWindowThreadProcessId(nint h, out uint pid)
    {
        try { return GetWindowThreadProcessIdW(h, out pid); }
        catch (Exception e) when (Missing(e)) { pid = 0; return 0; }
    }

    public static bool GetNamedPipeServerSessionId(nint pipe, out uint id)
    {
        try { return ServerSessionId(pipe, out id); }
        catch (Exception e) when (Missing(e)) { id = uint.MaxValue; return false; }
    }

    public static bool GetNamedPipeClientProcessId(nint pipe, out uint id)
    {
        try { return ClientProcessId(pipe, out id); }
        catch (Exception e) when (Missing(e)) { id = 0; return false; }
    }

    public static nint SetWindowsHookEx(LowLevelKeyboardProc proc)
    {
        try { return SetHook(WH_KEYBOARD_LL, proc, ModuleHandle(null), 0); }
        catch (Exception e) when (Missing(e)) { return 0; }
    }

    public static void UnhookWindowsHookEx(nint hook) => Unhook(hook);
    public static nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam) => CallNext(hook, code, wParam, lParam);
    public static bool KeyDown(int vk) => (KeyState(vk) & 0x8000) != 0;
}
