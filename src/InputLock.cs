using System.Runtime.InteropServices;
using System.Text;

namespace EldeRa;

/// <summary>
/// The freeze itself: low-level keyboard and mouse hooks on a thread of their own swallow the
/// input, tell tries apart from the shortcut and the PIN being typed, and report them.
/// Events fire on that thread.
/// </summary>
public sealed class InputLock
{
    public Shortcut Shortcut { get; set; } = new();
    public bool ShortcutUnlocks { get; set; } = true;
    public bool LetPointerMove { get; set; }

    public event Action<string>? Intruded;
    public event Action? ShortcutPressed;
    public event Action<int>? PinChanged;
    public event Action<string>? PinEntered;

    private readonly StringBuilder pin = new();
    private readonly Dictionary<string, uint> lastTry = new();
    private bool ctrl, alt, shift, win;
    private Thread? thread;
    private uint threadId;
    // Held in fields so that the collector never frees a delegate that Windows still calls.
    private readonly Native.HookProc keyProc, mouseProc;

    public InputLock()
    {
        keyProc = OnKeyHook;
        mouseProc = OnMouseHook;
    }

    /// <summary>Installs both hooks on their own message-pumping thread; throws if either fails.</summary>
    public void Start()
    {
        if (thread != null) return;
        pin.Clear();
        ctrl = alt = shift = win = false;
        Exception? error = null;
        using var ready = new ManualResetEventSlim();
        thread = new Thread(() =>
        {
            threadId = Native.GetCurrentThreadId();
            var module = Native.GetModuleHandle(null);
            var keyHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, keyProc, module, 0);
            var mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, mouseProc, module, 0);
            if (keyHook == IntPtr.Zero || mouseHook == IntPtr.Zero)
                error = new InvalidOperationException($"Keyboard and mouse could not be frozen (Windows error {Marshal.GetLastWin32Error()}).");
            ready.Set();
            if (error == null)
                while (Native.GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { }
            if (keyHook != IntPtr.Zero) Native.UnhookWindowsHookEx(keyHook);
            if (mouseHook != IntPtr.Zero) Native.UnhookWindowsHookEx(mouseHook);
        }) { IsBackground = true, Name = "EldeRa input" };
        thread.Start();
        ready.Wait();
        if (error == null) return;
        thread.Join();
        thread = null;
        throw error;
    }

    public void Stop()
    {
        if (thread == null) return;
        Native.PostThreadMessage(threadId, Native.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        thread.Join();
        thread = null;
    }

    private IntPtr OnKeyHook(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var k = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            // WM_KEYDOWN and WM_SYSKEYDOWN are the downs; WM_KEYUP and WM_SYSKEYUP the ups.
            if (Key((int)k.vkCode, (int)wParam is 0x100 or 0x104, k.time)) return 1;
        }
        return Native.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private IntPtr OnMouseHook(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && Mouse((int)wParam, Marshal.PtrToStructure<Native.MSLLHOOKSTRUCT>(lParam).time)) return 1;
        return Native.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    /// <summary>One key event, time in milliseconds as the hook gives it. True swallows it.</summary>
    public bool Key(int vk, bool down, uint time)
    {
        switch (vk)
        {
            case 0x11 or 0xA2 or 0xA3: ctrl = down; return down;
            case 0x12 or 0xA4 or 0xA5: alt = down; return down;
            case 0x10 or 0xA0 or 0xA1: shift = down; return down;
            case 0x5B or 0x5C: win = down; return down;
        }
        // Ups type nothing; swallowing them would leave the locking shortcut's modifiers stuck.
        if (!down) return false;
        var s = Shortcut;
        if (vk == s.Vk && ctrl == s.Ctrl && alt == s.Alt && shift == s.Shift && win == s.Win)
        {
            if (ShortcutUnlocks) ShortcutPressed?.Invoke();
            else Try("key", time);
        }
        else if (vk is >= 0x30 and <= 0x39 or >= 0x60 and <= 0x69)
        {
            if (pin.Length < 10) pin.Append((char)('0' + (vk >= 0x60 ? vk - 0x60 : vk - 0x30)));
            PinChanged?.Invoke(pin.Length);
        }
        else if (vk == 0x08)
        {
            if (pin.Length > 0) pin.Length--;
            PinChanged?.Invoke(pin.Length);
        }
        else if (vk == 0x1B)
        {
            pin.Clear();
            PinChanged?.Invoke(0);
        }
        else if (vk == 0x0D && pin.Length > 0)
        {
            var typed = pin.ToString();
            pin.Clear();
            PinEntered?.Invoke(typed);
        }
        else Try("key", time);
        return true;
    }

    /// <summary>One low-level mouse message, time in milliseconds. True swallows it.</summary>
    public bool Mouse(int msg, uint time)
    {
        var kind = msg switch
        {
            0x200 => "move",
            0x20A or 0x20E => "wheel",
            0x201 or 0x204 or 0x207 or 0x20B => "click",
            _ => null, // button-ups
        };
        if (kind == null || kind == "move" && LetPointerMove) return false;
        Try(kind, time);
        return true;
    }

    /// <summary>A burst counts once: a kind is reported at most every 700 ms.</summary>
    private void Try(string kind, uint time)
    {
        if (lastTry.TryGetValue(kind, out var last) && unchecked(time - last) < 700) return;
        lastTry[kind] = time;
        Intruded?.Invoke(kind);
    }
}
