/*
 * Declares the Win32 constants, structures and user32/kernel32 imports behind the input hooks, the
 * hotkey and window placement. Two wrappers hide struct setup and error values: IdleMs gives the
 * time since the last input, and VolumeSerial gives a drive's serial or 0.
 */
using System.Runtime.InteropServices;

namespace EldeRa;

/// <summary>The Win32 calls behind the freeze, the overlays, the shortcut and the USB key.</summary>
internal static class Native
{
    /// <summary>
    /// GWL_EXSTYLE is the GetWindowLong/SetWindowLong index of the extended style bits, and
    /// WS_EX_TOOLWINDOW is one of those bits.
    /// </summary>
    public const int GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x80;
    /// <summary>
    /// SetWindowPos takes this as its insert-after handle.
    /// </summary>
    public static readonly IntPtr HWND_TOPMOST = new(-1);
    /// <summary>
    /// These are the low-level hook ids, which see input system-wide and need a message loop on the
    /// installing thread.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    /// <summary>
    /// A posted WM_QUIT makes GetMessage return 0, which ends InputLock's hook loop.
    /// </summary>
    public const uint WM_QUIT = 0x12;

    /// <summary>
    /// Windows keeps calling through this delegate, so each instance must stay referenced for as
    /// long as its hook is installed.
    /// </summary>
    public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public IntPtr extra; }
    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT { public int x, y; public uint mouseData, flags, time; public IntPtr extra; }
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO { public uint cbSize, dwTime; }

    [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr hwnd, int index, int value);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);

    /// <summary>
    /// SetLastError lets InputLock.Start read the failure code with Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint threadId);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// With null this returns the handle of the running executable's module.
    /// </summary>
    [DllImport("kernel32.dll")] public static extern IntPtr GetModuleHandle(string? name);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    /// <summary>
    /// GetMessage returns -1 on error and 0 on WM_QUIT. The hook loop runs only while it is above
    /// 0, so both end it.
    /// </summary>
    [DllImport("user32.dll")] public static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")] public static extern bool PostThreadMessage(uint threadId, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string root, IntPtr name, uint nameSize, out uint serial,
        out uint maxComponent, out uint flags, IntPtr fsName, uint fsNameSize);

    /// <summary>Milliseconds since the last keyboard or mouse input; both counters wrap together.</summary>
    public static long IdleMs()
    {
        // The structure size is set first, since the call requires cbSize.
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // Unsigned subtraction survives the wrap: with TickCount at 0x10 after wrapping and dwTime
        // at 0xFFFFFFF0, the result is 0x20, that is 32 ms. A failed call reads as 0.
        return GetLastInputInfo(ref info) ? unchecked((uint)Environment.TickCount - info.dwTime) : 0;
    }

    /// <summary>The volume serial number of a drive root such as "E:\", 0 when it can't be read.</summary>
    public static uint VolumeSerial(string root) =>
        GetVolumeInformation(root, IntPtr.Zero, 0, out var serial, out _, out _, IntPtr.Zero, 0) ? serial : 0;
}
