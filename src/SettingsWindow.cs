/*
 * Builds the settings window as one scrolling stack of cards whose controls edit a shared Settings
 * instance in place. Each control's change handler sets a field and then calls Save, which writes
 * the settings and reapplies them to the running app. Build clears and recreates the whole page,
 * so any change that alters shown text or state is followed by Rebuild. Recording a new shortcut
 * spans two calls. StartRecording suspends the global hotkey and raises a flag, and the
 * window-level key handler RecordKey then captures, checks and registers the next real key.
 * Changing the PIN and making or removing USB keys are gated behind PIN verification.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EldeRa;

/// <summary>The settings page.</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Every handler mutates this instance directly and never replaces it, so the window and the
    /// app share one object.
    /// </summary>
    private readonly Settings s;
    private readonly App app;
    /// <summary>
    /// The only container Build fills. It is cleared on every rebuild, so cards never pile up.
    /// </summary>
    private readonly StackPanel page = new() { Margin = new Thickness(26, 22, 26, 26) };
    /// <summary>
    /// True from StartRecording until a valid shortcut or Esc. While it is set the global hotkey is
    /// suspended, which is why the Closed handler resumes it.
    /// </summary>
    private bool recording;
    /// <summary>
    /// Reassigned on every Build. The constructor calls Build before any handler can read it.
    /// </summary>
    private TextBlock shortcutText = null!;

    public SettingsWindow(Settings settings, App application)
    {
        s = settings;
        app = application;
        // Title, width and height come from the shared styling helper. The minimums stop the cards
        // from collapsing.
        Ui.Style(this, "EldeRa", 640, 820);
        MinWidth = 520; MinHeight = 500;
        Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Build();
        // PreviewKeyDown tunnels from the window down, so RecordKey sees a key before a focused
        // text box or button does.
        PreviewKeyDown += RecordKey;
        // Closing the window mid-recording would otherwise leave the hotkey suspended. Save errors
        // are swallowed here so closing never throws.
        Closed += (_, _) =>
        {
            if (recording) app.ResumeHotkey();
            try { s.Save(); } catch { }
        };
    }

    /// <summary>
    /// The write failure is swallowed, so ApplySettings and UpdateStartup still run and the
    /// in-memory values take effect even if the file was not written.
    /// </summary>
    private void Save()
    {
        try { s.Save(); } catch { }
        app.Controller.ApplySettings();
        app.UpdateStartup();
    }

    private void Build()
    {
        // Build doubles as Rebuild, so the old content must go first.
        page.Children.Clear();
        var head = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titles = new StackPanel();
        titles.Children.Add(Ui.Kicker("EldeRa · input freeze"));
        titles.Children.Add(Ui.Text("Your screen stays on. Hands off.", 22, true));
        // The status line reads the current shortcut and StrictUnlock, so it is only current after
        // a rebuild.
        titles.Children.Add(Ui.Text($"Lock: {s.Shortcut}  ·  out again with the same shortcut" +
            (s.StrictUnlock ? " (strict: only the PIN or a USB key)" : "") + ", your USB key or the PIN.", 12.5, false, Theme.Muted));
        head.Children.Add(titles);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(Ui.Button("Preview", () => app.Controller.Preview(), false, "\uE7B3"));
        var lockNow = Ui.Button("Lock now", () => { Hide(); app.Controller.Lock("button"); }, true, "\uE72E");
        // CanLock is evaluated only when the page is built. The button state refreshes on the next
        // Rebuild, not live.
        lockNow.IsEnabled = app.Controller.CanLock(out _);
        actions.Children.Add(lockNow);
        Grid.SetColumn(actions, 1);
        head.Children.Add(actions);
        page.Children.Add(head);

        // First-start checklist: what still blocks locking.
        if (!app.Controller.CanLock(out var blocker))
        {
            // Shown only while CanLock reports a blocker, and its text comes from that blocker
            // message.
            page.Children.Add(new Border
            {
                Background = Theme.Brush(Theme.Ember, .12), BorderBrush = Theme.Brush(Theme.Ember, .5),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 12),
                Child = Ui.Text("First steps: " + blocker, 13),
            });
        }

        // The heart: shortcut and PIN.
        shortcutText = Ui.Text(s.Shortcut.ToString(), 16, true, Theme.Ember, false);
        // Two columns: the shortcut display stretches and the Change button keeps its natural
        // width.
        var keyRow = new Grid { Margin = new Thickness(0, 4, 0, 8) };
        keyRow.ColumnDefinitions.Add(new ColumnDefinition());
        keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        keyRow.Children.Add(new Border
        {
            Child = shortcutText, Background = Theme.Brush(Color.FromRgb(0x10, 0x0C, 0x09), 1), BorderBrush = Theme.Brush(Theme.Line, 1),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(0, 0, 10, 0),
        });
        // Starts recording mode. The next non-modifier key press in this window becomes the
        // candidate shortcut.
        var keyBtn = Ui.Button("Change", StartRecording, false, "\uE765");
        Grid.SetColumn(keyBtn, 1);
        keyRow.Children.Add(keyBtn);

        // Strict unlock rebuilds because the header text depends on it. The other toggles here
        // only save, since nothing on the page shows their value.
        page.Children.Add(Ui.Card("Lock & unlock",
            "One shortcut freezes keyboard and mouse - also ones plugged in while frozen. The screen stays live.",
            new UIElement[]
            {
                Ui.Text("Shortcut", 12, true, Theme.Muted, true),
                keyRow,
                Row(Ui.Button(s.HasPin ? "Change PIN" : "Set a PIN", ChangePin, !s.HasPin, "\uE8D7"),
                    Ui.Text(s.HasPin ? "PIN is set. On the frozen screen: type it, press Enter." : "No PIN yet - needed before the first lock.", 12,
                        false, s.HasPin ? Theme.Muted : Theme.Warn)),
                Ui.Toggle("Strict unlock", "The shortcut only locks. Out only with the PIN or a USB key.", s.StrictUnlock,
                    v => { s.StrictUnlock = v; Save(); Rebuild(); }),
                Ui.Toggle("Lock when Windows starts", null, s.LockOnStart, v => { s.LockOnStart = v; Save(); }),
            }));

        // USB keys.
        var keys = new StackPanel();
        // Loops over a copy, so the Remove handlers, which change s.UsbKeys, never touch the list
        // being enumerated.
        foreach (var k in s.UsbKeys.ToList())
        {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = "\uE88E", FontFamily = Ui.Icons, FontSize = 18, Foreground = Theme.Brush(Theme.Ember, 1), Margin = new Thickness(0, 2, 12, 0) });
            var text = new StackPanel();
            text.Children.Add(Ui.Text(k.Name, 13, true));
            // The range slice needs an Id of at least six characters. The default Guid string has
            // 36.
            text.Children.Add(Ui.Text($"made {k.Created:d MMM yyyy} · key {k.Id[..6]}", 11.5, false, Theme.Muted));
            Grid.SetColumn(text, 1); row.Children.Add(text);
            var rm = Ui.Button("Remove", () =>
            {
                // Nothing changes unless the PIN is verified. Removal matches on Id, so every
                // entry sharing that Id goes at once.
                if (PinDialog.Verify(s, "Removing a key needs your PIN.", this)) { s.UsbKeys.RemoveAll(x => x.Id == k.Id); Save(); Rebuild(); }
            });
            Grid.SetColumn(rm, 2); row.Children.Add(rm);
            keys.Children.Add(row);
        }
        // Placeholder so the card is never empty.
        if (s.UsbKeys.Count == 0) keys.Children.Add(Ui.Text("No USB key yet.", 12.5, false, Theme.Muted));

        // The toggles only save. The list above is what Rebuild refreshes after a key is made or
        // removed.
        page.Children.Add(Ui.Card("USB keys", "Any USB stick becomes a key: a signing key (like PGP) goes onto it, this PC keeps only the public half. Stick in = unlocked. A copy of the file on another stick does not work.",
            new UIElement[]
            {
                keys,
                new Border { Height = 8 },
                Row(Ui.Button("Make a USB key", MakeKey, false, "\uE710")),
                Ui.Toggle("Unlock when a key goes in", null, s.UnlockWithKey, v => { s.UnlockWithKey = v; Save(); }),
                Ui.Toggle("Lock when the key is pulled out", "Walk away with the stick and the PC freezes behind you.", s.LockWhenKeyPulled,
                    v => { s.LockWhenKeyPulled = v; Save(); }),
            }));

        // The look: every word yours, every emoji.
        var msg = Ui.Input(s.Message, t => { s.Message = t; Save(); }, 40);
        // Width is fixed and an emoji font is set so a single emoji renders at full size in the
        // narrow box.
        var emoji = Ui.Input(s.Emoji, t => { s.Emoji = t; Save(); }, 8);
        emoji.Width = 70; emoji.HorizontalAlignment = HorizontalAlignment.Left; emoji.FontFamily = new FontFamily("Segoe UI Emoji");

        // Preset pairs. A chip is preselected only when both the emoji and the message match the
        // saved values. With no match the default tuple, whose members are both null, is passed as
        // the current value.
        var reactions = new (string Emoji, string Message)[] { ("🙅", "Na na naaa"), ("😼", "Nope."), ("🛑", "Hands off"), ("🛡️", "Guarded by EldeRa"), ("🙈", "Not now"), ("🐱", "Cat detected"), ("🤖", "Access denied, human") };
        var chips = Ui.Chips(reactions.Select(p => (p, $"{p.Emoji} {p.Message}")), reactions.FirstOrDefault(p => p.Message == s.Message && p.Emoji == s.Emoji),
            p => { s.Emoji = p.Emoji; s.Message = p.Message; emoji.Text = p.Emoji; msg.Text = p.Message; Save(); });

        // The size slider works in tenths: a BadgeScale of 1.2 shows as 12 and is labelled "120
        // %", and moving it to 9 stores 0.9. Rounding snaps an in-between stored value such as
        // 1.24 to 12. A dim of 0 is labelled "clear".
        page.Children.Add(Ui.Card("The look", "What shows when someone touches the frozen PC. Your own words and emoji.", new UIElement[]
        {
            chips,
            Row2("Message", msg, "Emoji", emoji),
            Ui.Text("Away note (under the hologram)", 12, true, Theme.Muted, true),
            Ui.Input(s.AwayNote, t => { s.AwayNote = t; Save(); }, 40),
            Ui.Text("Hologram", 12, true, Theme.Muted, true),
            Ui.Chips(Theme.Holograms.Select(h => (h.Id, h.Name)), s.Theme, v => { s.Theme = v; Save(); },
                v => Theme.Hologram(v).Glow),
            Ui.Text("Corner", 12, true, Theme.Muted, true),
            Ui.Chips(new[] { ("topLeft", "↖ Top left"), ("topRight", "↗ Top right"), ("bottomLeft", "↙ Bottom left"), ("bottomRight", "↘ Bottom right") },
                s.Corner, v => { s.Corner = v; Save(); }),
            Ui.SliderRow("Hologram size", 6, 16, Math.Round(s.BadgeScale * 10), v => $"{v * 10:0} %", v => { s.BadgeScale = v / 10; Save(); }),
            Ui.SliderRow("Dim the screen", 0, 60, s.DimPercent, v => v == 0 ? "clear" : $"{v:0} %", v => { s.DimPercent = (int)v; Save(); }),
            Ui.Toggle("Sounds", "“Na - na - naaa” on a try, a click when locking and unlocking.", s.Sound,
                v => { s.Sound = v; Save(); }),
            Ui.Toggle("Reduce flashing", "No red edge glow, a gentler shake.", s.ReduceFlashing,
                v => { s.ReduceFlashing = v; Save(); }),
            Ui.Toggle("Count the tries on screen", null, s.ShowTryCount,
                v => { s.ShowTryCount = v; Save(); }),
        }));

        // On both sliders 0 means off or never. The cast to int drops any fraction the slider
        // reports.
        page.Children.Add(Ui.Card("Smart extras", null, new UIElement[]
        {
            Ui.SliderRow("Lock when idle", 0, 60, s.AutoLockIdleMinutes, v => v == 0 ? "off" : $"{v:0} min", v => { s.AutoLockIdleMinutes = (int)v; Save(); }),
            Ui.SliderRow("Unlock by itself after", 0, 120, s.AutoUnlockMinutes, v => v == 0 ? "never" : $"{v:0} min", v => { s.AutoUnlockMinutes = (int)v; Save(); }),
            Ui.Text("Handy for a film with the kids or a cat on the keyboard: it opens again by itself.", 11.5, false, Theme.Muted),
            Ui.Toggle("Presentation mode", "The pointer may still move (to point at things); clicks and keys stay frozen.", s.LetPointerMove,
                v => { s.LetPointerMove = v; Save(); }),
            Ui.Toggle("Start with Windows", null, s.StartWithWindows, v => { s.StartWithWindows = v; Save(); }),
        }));

        // AddIntrusion inserts the newest entry at index 0, so Take(8) shows the eight most recent
        // tries.
        var log = new StackPanel();
        foreach (var i in s.LastIntrusions.Take(8))
            log.Children.Add(Ui.Text($"{i.At:ddd d MMM, HH:mm:ss}  ·  {Kind(i.Kind)}", 12, false, Theme.Muted));
        if (s.LastIntrusions.Count == 0) log.Children.Add(Ui.Text("Nobody has tried yet.", 12, false, Theme.Muted));
        // The totals in the subtitle come from counters, not the list, so they keep counting past
        // the 50 entries kept.
        page.Children.Add(Ui.Card("While you were away", $"{s.TotalLocks} locks · {s.TotalIntrusions} tries caught", new UIElement[] { log }));

        page.Children.Add(Ui.Card("About", null, new UIElement[]
        {
            Ui.Text("EldeRa " + App.Version + " · https://freeze-tool.example", 12.5, false, Theme.Muted),
            Ui.Text("Safe by design: Ctrl + Alt + Del always works (Windows never lets an app block it), so nobody - you included - can ever be locked out for good.", 12, false, Theme.Muted),
            Row(Ui.Button("Check for updates", () => app.CheckUpdate(true), false, "\uE895"),
                Ui.Button("freeze-tool.example", () => App.Open("https://freeze-tool.example"), false, "\uE774")),
        }));
    }

    /// <summary>
    /// Turns stored intrusion kinds into labels. An unknown kind is shown as it is stored.
    /// </summary>
    private static string Kind(string k) => k switch
    {
        "key" => "⌨ a key", "click" => "🖱 a click", "wheel" => "🖱 the wheel", "move" => "🖱 pushed the mouse", "pin" => "🔢 a wrong PIN", _ => k,
    };

    /// <summary>
    /// Only FrameworkElements can be centred vertically. Other UIElements are added as they are.
    /// </summary>
    private static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
        foreach (var it in items)
        {
            if (it is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(it);
        }
        return row;
    }

    /// <summary>
    /// Two labelled fields side by side. The right column is fixed at 90 so the 70-wide emoji box
    /// fits beside its label.
    /// </summary>
    private static Grid Row2(string l1, UIElement a, string l2, UIElement b)
    {
        var g = new Grid { Margin = new Thickness(0, 6, 0, 2) };
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        var l = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        l.Children.Add(Ui.Text(l1, 12, true, Theme.Muted, true)); l.Children.Add(a);
        var r = new StackPanel();
        r.Children.Add(Ui.Text(l2, 12, true, Theme.Muted, true)); r.Children.Add(b);
        Grid.SetColumn(r, 1);
        g.Children.Add(l); g.Children.Add(r);
        return g;
    }

    /// <summary>
    /// Rebuilding is simply building again, since Build clears the page first.
    /// </summary>
    private void Rebuild() => Build();

    /// <summary>
    /// The global hotkey is suspended before recording starts, and stays so until RecordKey or the
    /// Closed handler resumes it.
    /// </summary>
    private void StartRecording()
    {
        recording = true;
        app.SuspendHotkey();
        if (shortcutText != null) { shortcutText.Text = "Press the new keys… (Esc = keep the old one)"; shortcutText.Foreground = Theme.Brush(Theme.Text, 1); }
    }

    /// <summary>
    /// Marking the event handled keeps recorded keys from typing into or pressing any control.
    /// </summary>
    private void RecordKey(object sender, KeyEventArgs e)
    {
        if (!recording) return;
        e.Handled = true;
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape) { recording = false; app.ResumeHotkey(); Rebuild(); return; }
        // A modifier pressed on its own is ignored, and the handler waits for the key that
        // completes the combination.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;

        var mods = Keyboard.Modifiers;
        // Win is read from the key state because it is taken separately from the other modifier
        // flags.
        bool win = Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin);
        var shortcut = new Shortcut
        {
            Ctrl = mods.HasFlag(ModifierKeys.Control), Alt = mods.HasFlag(ModifierKeys.Alt), Shift = mods.HasFlag(ModifierKeys.Shift), Win = win,
            Vk = KeyInterop.VirtualKeyFromKey(key),
        };
        // An invalid combination keeps recording on, so the user can simply press again.
        if (!shortcut.Valid)
        {
            if (shortcutText != null) shortcutText.Text = "Use Ctrl, Alt or Win plus a key - try again";
            return; // stay in recording mode; never accept a bare key
        }
        recording = false;
        var prev = s.Shortcut;
        s.Shortcut = shortcut;
        // ResumeHotkey registers whatever s.Shortcut holds. If that fails, the previous shortcut
        // is restored and registered again before the message, so the app keeps a working hotkey.
        if (!app.ResumeHotkey())
        {
            s.Shortcut = prev; app.ResumeHotkey();
            MessageBox.Show(this, $"{shortcut} is already taken by another app. Pick another one.", "EldeRa", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Runs in both outcomes. After a failed registration it saves the restored previous
        // shortcut.
        Save(); Rebuild();
    }

    /// <summary>
    /// An existing PIN must be verified before it can be replaced. A first PIN needs no check.
    /// </summary>
    private void ChangePin()
    {
        if (s.HasPin)
        {
            if (!PinDialog.Verify(s, "Type your current PIN first.", this)) return;
        }
        var pin = PinDialog.AskNew(this);
        // Null from AskNew means the dialog was cancelled, so nothing changes.
        if (pin == null) return;
        // For a weak PIN, any answer but Yes aborts without saving.
        if (Settings.PinIsWeak(pin) && MessageBox.Show(this, pin + " is easy to guess. Keep it anyway?", "EldeRa",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        s.SetPin(pin);
        // A PIN plus a valid shortcut completes the first setup.
        if (!s.SetupDone && s.Shortcut.Valid) s.SetupDone = true;
        // Save applies the new PIN to the app and Rebuild swaps the button text and the hint.
        Save(); Rebuild();
    }

    /// <summary>
    /// The order matters: a set PIN, then PIN verification, then proof of the shortcut, and only
    /// then the drive. Each step that fails or is cancelled returns with nothing written.
    /// </summary>
    private void MakeKey()
    {
        if (!s.HasPin)
        {
            MessageBox.Show(this, "Set a PIN first - a USB key is only made after the PIN and the shortcut.", "EldeRa");
            return;
        }
        if (!PinDialog.Verify(s, "A new USB key needs your PIN.", this)) return;
        // The shortcut must be proven before a key is made.
        var ask = new ShortcutProofDialog(s, app) { Owner = this };
        if (ask.ShowDialog() != true) return;

        var drives = UsbKey.RemovableDrives().ToList();
        if (drives.Count == 0)
        {
            MessageBox.Show(this, "Put a USB stick in, then try again.", "EldeRa");
            return;
        }
        // With one stick it is used directly. With several, the first is preselected and the chip
        // handler overwrites the captured drive variable.
        var drive = drives[0];
        if (drives.Count > 1)
        {
            var pick = new Window();
            Ui.Style(pick, "Which stick?", 420, 260);
            pick.Owner = this;
            var p = new StackPanel { Margin = new Thickness(22) };
            p.Children.Add(Ui.Text("Which stick becomes the key?", 16, true));
            p.Children.Add(Ui.Chips(drives.Select(d => (d, UsbKey.Describe(d))), drive, d => drive = d));
            p.Children.Add(Ui.Button("Use this one", () => pick.DialogResult = true, true));
            pick.Content = p;
            // Closing the picker without pressing the button leaves DialogResult unset, and making
            // the key is cancelled.
            if (!(pick.ShowDialog() ?? false)) return;
        }
        try
        {
            // The name counts keys that already exist, so with two keys the new one is called "Key
            // 3 · " followed by the drive description.
            var key = UsbKey.Create(drive, $"Key {s.UsbKeys.Count + 1} · {UsbKey.Describe(drive)}");
            s.UsbKeys.Add(key);
            Save(); Rebuild();
            // Tells the controller about the new key straight away instead of waiting for the next
            // device event.
            app.Controller.DevicesChanged();   // a freshly made key counts right away
            MessageBox.Show(this, "Done. " + UsbKey.Describe(drive) + " is now a key for this PC."
                + "\n\nKeep it like a house key.", "EldeRa", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // An error from UsbKey.Create is reported with its message and leaves s.UsbKeys
            // untouched, since the key is only added after Create returns.
            MessageBox.Show(this, "The key could not be written: " + ex.Message, "EldeRa", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
