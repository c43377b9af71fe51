/*
 * Runs the tray application. It loads Settings once and builds a LockController from them. Unless
 * a self-test argument is given, it wires the controller's events to message boxes and tray
 * balloons. It creates a hidden window whose WndProc turns the global shortcut into
 * Controller.Lock and device broadcasts into Controller.DevicesChanged, and registers that
 * shortcut. SuspendHotkey and ResumeHotkey must be called in pairs by any window that needs to see
 * the shortcut keys itself, and ResumeHotkey also picks up a changed Settings.Shortcut.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace EldeRa;

/// <summary>The start: settings, the lock, the global shortcut, USB events, the tray and updates.</summary>
public sealed class App : Application
{
    /// <summary>
    /// CheckUpdate parses this with System.Version, so it must stay in numeric dotted form.
    /// </summary>
    public const string Version = "1.0.0";
    private const string Site = "https://freeze-tool.example";
    /// <summary>
    /// WndProc acts on WM_HOTKEY only when wParam carries HotkeyId. The two DBT codes are the
    /// WM_DEVICECHANGE wParam values for a device that arrived or finished leaving.
    /// </summary>
    private const int HotkeyId = 1, WM_HOTKEY = 0x312, WM_DEVICECHANGE = 0x219, DBT_DEVICEARRIVAL = 0x8000, DBT_DEVICEREMOVECOMPLETE = 0x8004;

    /// <summary>
    /// The property initializer runs before the constructor body, so the controller gets this same
    /// loaded instance.
    /// </summary>
    public Settings Settings { get; } = Settings.Load();
    public LockController Controller { get; }
    private HwndSource? window;
    private Forms.NotifyIcon? tray;
    private SettingsWindow? settingsWindow;

    [STAThread]
    public static void Main() => new App().Run();

    private App()
    {
        // There is no main window, so closing the settings window must not end the process; only
        // Shutdown, from the tray's Quit, does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Controller = new LockController(Settings);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        // Any self-test argument skips the hotkey, the tray, the Run entry and the update check.
        if (args.Any(a => a is "--selftest" or "--preview" or "--shot-settings"))
        {
            SelfTest.Run(this, args.Contains("--preview"));
            return;
        }

        // Example balloon: a lock lasting 125 s with one try caught reads "2 min 5 s · 1 try
        // caught".
        Controller.Problem += text => MessageBox.Show(text, "EldeRa", MessageBoxButton.OK, MessageBoxImage.Warning);
        Controller.Unlocked += (tries, took, by) => tray?.ShowBalloonTip(4000, "EldeRa",
            $"Unlocked by {by} after {(int)took.TotalMinutes} min {took.Seconds} s · {tries.Count} {(tries.Count == 1 ? "try" : "tries")} caught",
            Forms.ToolTipIcon.Info);

        // A hidden top-level window: it gets WM_HOTKEY and the WM_DEVICECHANGE broadcasts.
        window = new HwndSource(new HwndSourceParameters("EldeRa") { WindowStyle = 0 });
        // WndProc never sets handled and returns zero, so every message still gets its default
        // handling.
        window.AddHook(WndProc);
        // ResumeHotkey only returns false here when another program holds the shortcut, since the
        // window now exists.
        if (!ResumeHotkey())
            MessageBox.Show($"{Settings.Shortcut} is already taken by another app. Pick another one in Settings.", "EldeRa",
                MessageBoxButton.OK, MessageBoxImage.Information);

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Settings", null, (_, _) => ShowSettings());
        menu.Items.Add("Lock now", null, (_, _) => Controller.Lock("tray"));
        menu.Items.Add("Quit", null, (_, _) => Shutdown());
        // The icon is read from the application's resources through a pack URI.
        using (var ico = GetResourceStream(new Uri("pack://application:,,,/nana.ico")).Stream)
            tray = new Forms.NotifyIcon { Icon = new Drawing.Icon(ico), Text = "EldeRa", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (_, _) => ShowSettings();

        // Runs on every start, so the Run entry follows the current executable path and the
        // current StartWithWindows setting.
        UpdateStartup();
        CheckUpdate(false);
        // Locks at once only when Windows started it through the Run entry, which passes
        // --startup, and LockOnStart is set. A manual start opens Settings instead.
        if (args.Contains("--startup") && Settings.LockOnStart) Controller.Lock("start");
        else ShowSettings();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the NotifyIcon takes the icon out of the notification area.
        tray?.Dispose();
        base.OnExit(e);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Lock without a reason argument, unlike the "tray" and "start" calls.
        if (msg == WM_HOTKEY && (int)wParam == HotkeyId) Controller.Lock();
        else if (msg == WM_DEVICECHANGE && (int)wParam is DBT_DEVICEARRIVAL or DBT_DEVICEREMOVECOMPLETE) Controller.DevicesChanged();
        return IntPtr.Zero;
    }

    private void ShowSettings()
    {
        // A fresh window each time, so that its figures are current.
        settingsWindow?.Close();
        // ShowSettings has already closed any earlier window, so only one settings window is open
        // at a time.
        settingsWindow = new SettingsWindow(Settings, this);
        settingsWindow.Show();
        settingsWindow.Activate();
    }

    public void SuspendHotkey()
    {
        if (window != null) Native.UnregisterHotKey(window.Handle, HotkeyId);
    }

    /// <summary>Registers Settings.Shortcut as the global shortcut; false when another program holds it.</summary>
    public bool ResumeHotkey()
    {
        if (window == null) return false;
        // Dropping any earlier registration of this id first means only the current
        // Settings.Shortcut stays bound.
        Native.UnregisterHotKey(window.Handle, HotkeyId);
        // Shortcut supplies the modifier bitmask and virtual-key code in the form RegisterHotKey
        // takes.
        return Native.RegisterHotKey(window.Handle, HotkeyId, Settings.Shortcut.Modifiers, (uint)Settings.Shortcut.Vk);
    }

    /// <summary>Writes or removes the per-user Run entry that starts EldeRa with Windows.</summary>
    public void UpdateStartup()
    {
        // CreateSubKey opens the key or creates it, under the current user only.
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // The path is quoted so spaces in it survive. --startup lets OnStartup tell a Windows
        // start from a manual one. DeleteValue with false does not throw when the value is absent.
        if (Settings.StartWithWindows) run.SetValue("EldeRa", $"\"{Environment.ProcessPath}\" --startup");
        else run.DeleteValue("EldeRa", false);
    }

    /// <summary>Asks the site for the newest version; silent unless manual or newer.</summary>
    public async void CheckUpdate(bool manual)
    {
        // This is async void, so nothing outside can observe a failure; every exception has to be
        // caught here.
        try
        {
            // A non-empty ELDERA_UPDATES variable replaces the site's version file as the source.
            var url = Environment.GetEnvironmentVariable("ELDERA_UPDATES") is { Length: > 0 } u ? u : Site + "/version.txt";
            // When the 15 s timeout passes, GetStringAsync throws and the catch takes over.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // Trim drops a trailing newline, which would otherwise make Version.Parse throw.
            var newest = (await http.GetStringAsync(url)).Trim();
            // The comparison is numeric per component, so "1.0.10" counts as newer than "1.0.9".
            // Text that does not parse throws into the catch.
            if (System.Version.Parse(newest) > System.Version.Parse(Version))
            {
                if (MessageBox.Show($"EldeRa {newest} is out (this is {Version}). Open {Site}?", "EldeRa",
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    Open(Site);
            }
            else if (manual) MessageBox.Show($"EldeRa {Version} is the newest version.", "EldeRa");
        }
        catch (Exception ex)
        {
            // The automatic check at startup fails silently; only a manual check reports the
            // error.
            if (manual) MessageBox.Show("The update check failed: " + ex.Message, "EldeRa", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Opens the address in the default browser.</summary>
    public static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
