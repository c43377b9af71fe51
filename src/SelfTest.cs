/*
 * Sets up a throwaway install with a known PIN and shortcut, then runs one of three scripted
 * checks. It either renders the settings window to an image, captures the preview at set times, or
 * locks and sends real keyboard and mouse input through SendInput. Every step is scheduled with
 * After, so Run returns at once and the work happens later on the dispatcher. The local Shoot and
 * Done functions share the result dictionary and shots list. Done writes them to result.json and
 * shuts the app down.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace EldeRa;

/// <summary>
/// Development aid, NOT a shipped feature: with the ELDERA_DATA environment
/// variable set (so no other install of this app can be touched) the app runs a
/// scripted lock/unlock cycle with synthesized input — or renders the nana for
/// an unlocked preview — takes screenshots, writes the result as JSON, exits.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// The size argument must be the size of one INPUT, so every caller passes
    /// Marshal.SizeOf&lt;INPUT&gt;() to match the struct layouts at the end.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint SendInput(uint n, INPUT[] inputs, int size);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h,
        IntPtr src, int sx, int sy, int rop);

    /// <summary>
    /// The --shot-settings argument is checked before previewOnly and takes precedence over it.
    /// Nothing here blocks, so the dispatcher has to keep running for the timers to fire.
    /// </summary>
    public static void Run(App app, bool previewOnly)
    {
        // Refuse to run without ELDERA_DATA so the PIN, shortcut and autostart writes below land
        // in a throwaway folder, never in a real install; exit code 2 marks the refusal.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELDERA_DATA")))
        {
            app.Shutdown(2);
            return;
        }

        var st = app.Settings;
        // The PIN 4826 differs from the 1111 sent later, so that entry must register as a failed
        // PIN try.
        st.SetPin("4826");
        st.SetupDone = true;
        st.Sound = false;
        // These modifiers and key must match the four keys Combo sends at 2200 ms, or the unlock
        // check fails.
        st.Shortcut = new Shortcut { Ctrl = true, Alt = true, Shift = true, Vk = 0x7A /* F11 */ };
        st.StartWithWindows = false;

        var ctrl = app.Controller;
        // Called only after every settings change above, so the lock or preview starts with the
        // test values.
        ctrl.ApplySettings();

        var result = new Dictionary<string, object?>();
        var shots = new List<string>();

        // A failed capture does not stop the run: only the latest error message is kept under
        // shotError, and shots holds full paths.
        void Shoot(string name)
        {
            var p = Path.Combine(Settings.Dir, name + ".png");
            try { Screenshot(p); shots.Add(p); }
            catch (Exception ex) { result["shotError"] = ex.Message; }
        }
        // Each branch ends in exactly one call here. It adds the shot list, writes the JSON and
        // shuts down with the default exit code.
        void Done()
        {
            result["shots"] = shots;
            File.WriteAllText(Path.Combine(Settings.Dir, "result.json"),
                JsonSerializer.Serialize(result,
                    new JsonSerializerOptions { WriteIndented = true }));
            app.Shutdown();
        }

        // --shot-settings: render the settings window to settings.png and exit
        // (no input synthesis).
        if (Environment.GetCommandLineArgs().Contains("--shot-settings"))
        {
            // The window is placed far off-screen and not activated, because the image comes from
            // the visual tree rather than a screen grab.
            var w = new SettingsWindow(st, app) { Left = -4000, Top = 0, ShowActivated = false };
            w.Show();
            After(1500, () =>
            {
                var scroll = (ScrollViewer)w.Content;
                var content = (FrameworkElement)scroll.Content!;
                // The height is unbounded so the whole scrolled content lays out at full length
                // instead of the viewport's. For example, a 600-wide window is measured at 580.
                content.Measure(new Size(w.ActualWidth - 20, double.PositiveInfinity));
                content.Arrange(new Rect(content.DesiredSize));
                var vis = new DrawingVisual();
                var rtb = new RenderTargetBitmap((int)content.ActualWidth,
                    (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                // The bitmap starts transparent, so an opaque Theme.Night rectangle is drawn first
                // and the content is rendered over it.
                using (var dc = vis.RenderOpen())
                    dc.DrawRectangle(Theme.Brush(Theme.Night, 1.0),
                        null, new Rect(0, 0, content.ActualWidth, content.ActualHeight));
                rtb.Render(vis);
                rtb.Render(content);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using (var fs = File.Create(Path.Combine(Settings.Dir, "settings.png"))) enc.Save(fs);
                // Only the file name is recorded here, while Shoot records full paths.
                shots.Add("settings.png");
                w.Close();
                Done();
            });
            return;
        }

        if (previewOnly)
        {
            ctrl.Preview();
            After(700, () => Shoot("preview-1-scanning"));
            After(2500, () => Shoot("preview-2-corner-try"));
            After(4600, () => Shoot("preview-3-second-try"));
            After(8200, Done);
            return;
        }

        // The handler is attached before Lock so an unlock cannot be missed. ok is true only if
        // the unlock came from the shortcut and key, wheel and PIN tries were all recorded.
        ctrl.Unlocked += (tries, took, by) =>
        {
            result["unlockedBy"] = by;
            result["tries"] = tries.Reverse().Select(t => t.Kind).ToArray();
            result["lockedMs"] = (int)took.TotalMilliseconds;
            result["ok"] = by == "the shortcut"
                && tries.Any(t => t.Kind == "key") && tries.Any(t => t.Kind == "wheel")
                && tries.Any(t => t.Kind == "pin");
            After(1200, Done);
        };

        ctrl.Lock("selftest");
        result["locked"] = ctrl.Locked;

        // This is a fallback if the shortcut at 2200 ms did not unlock. If it raises Unlocked, ok
        // comes out false because the unlock source is not the shortcut.
        After(5000, () =>
        {
            if (ctrl.Locked) { result["safety"] = true; ctrl.Unlock("safety"); }
        });
        // Each timer counts from now, not from the one before: key at 0.5 s, wheel at 0.8 s, PIN
        // at 1.1 s, screenshot at 1.4 s, shortcut at 2.2 s.
        After(500, () => Keys(0x41));                       // key
        After(800, () => Wheel());                          // scroll
        After(1100, () => Keys(0x31, 0x31, 0x31, 0x31, 0x0D));   // wrong PIN (1111 + Enter)
        After(1400, () => Shoot("selftest-locked-try"));
        After(2200, () => Combo(0x11, 0x12, 0x10, 0x7A));        // Ctrl+Alt+Shift+F11, the shortcut
    }

    /// <summary>
    /// A type of 1 marks keyboard input. The up flag 2 releases the key, and 0 presses it.
    /// </summary>
    private static INPUT Key(ushort vk, bool up) => new()
    {
        type = 1,
        u = new INPUTUNION { ki = new KEYBDINPUT { wVk = vk, dwFlags = up ? 2u : 0u } }
    };

    /// <summary>
    /// Each key is pressed and released before the next, all in one SendInput call. The PIN line
    /// sends five keys as 10 events.
    /// </summary>
    private static void Keys(params ushort[] vks)
    {
        var list = new List<INPUT>();
        foreach (var vk in vks) { list.Add(Key(vk, false)); list.Add(Key(vk, true)); }
        SendInput((uint)list.Count, list.ToArray(), Marshal.SizeOf<INPUT>());
    }

    /// <summary>
    /// All keys go down in order and come up in reverse, so they are held together. Ctrl, Alt,
    /// Shift, F11 down, then F11, Shift, Alt, Ctrl up gives 8 events.
    /// </summary>
    private static void Combo(params ushort[] vks)
    {
        var list = vks.Select(v => Key(v, false)).Concat(vks.Reverse().Select(v => Key(v, true))).ToArray();
        SendInput((uint)list.Length, list, Marshal.SizeOf<INPUT>());
    }

    private static void Wheel()
    {
        // Mouse input (type 0) with the wheel flag and a delta of -120 is one notch turned toward
        // the user. unchecked lets the negative value fit the uint field.
        var i = new INPUT
        {
            type = 0,
            u = new INPUTUNION { mi = new MOUSEINPUT { mouseData = unchecked((uint)-120), dwFlags = 0x0800 } }
        };
        SendInput(1, new[] { i }, Marshal.SizeOf<INPUT>());
    }

    /// <summary>
    /// Captures the primary screen only, offset by its bounds, then halves both sides before
    /// saving. A 1920×1080 screen is saved as 960×540.
    /// </summary>
    private static void Screenshot(string path)
    {
        var b = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
        using var bmp = new System.Drawing.Bitmap(b.Width, b.Height);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            // Both device contexts are released in finally even if BitBlt throws.
            IntPtr hdc = g.GetHdc(), src = GetDC(IntPtr.Zero);
            try { BitBlt(hdc, 0, 0, b.Width, b.Height, src, b.X, b.Y, 0x40CC0020); }
            finally { ReleaseDC(IntPtr.Zero, src); g.ReleaseHdc(hdc); }
        }
        using var small = new System.Drawing.Bitmap(bmp, b.Width / 2, b.Height / 2);
        small.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>
    /// One-shot timer on the calling thread's dispatcher at Send priority. It stops itself before
    /// running the action, so the action runs once even if it throws.
    /// </summary>
    internal static void After(int ms, Action a)
    {
        var t = new DispatcherTimer(DispatcherPriority.Send) { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += (_, _) => { t.Stop(); a(); };
        t.Start();
    }

    /// <summary>
    /// The union overlays the keyboard and mouse records at offset 0, so INPUT is sized for the
    /// larger one, as SendInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public INPUTUNION u; }
    [StructLayout(LayoutKind.Explicit)]
    private struct INPUTUNION
    {
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public MOUSEINPUT mi;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr extra; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr extra; }
}
