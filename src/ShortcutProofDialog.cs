using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EldeRa;

/// <summary>
/// Proof that the user knows the way out: true only once the current shortcut is pressed here.
/// The global shortcut is suspended while it is open, or pressing it would lock the PC.
/// </summary>
public sealed class ShortcutProofDialog : Window
{
    private readonly Settings s;
    private readonly TextBlock status;

    public ShortcutProofDialog(Settings settings, App app)
    {
        s = settings;
        Ui.Style(this, "EldeRa", 420, 260);
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        var p = new StackPanel { Margin = new Thickness(22) };
        p.Children.Add(Ui.Text("Press your shortcut now", 16, true));
        p.Children.Add(Ui.Text($"{s.Shortcut} is the way out of a frozen PC. Show that you know it before the USB key is made.",
            12.5, false, Theme.Muted));
        status = Ui.Text("", 12.5, false, Theme.Warn);
        p.Children.Add(status);
        // IsCancel closes the dialog with false.
        var cancel = Ui.Button("Cancel", () => { });
        cancel.IsCancel = true;
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        cancel.Margin = new Thickness(0, 10, 0, 0);
        p.Children.Add(cancel);
        Content = p;
        Loaded += (_, _) => app.SuspendHotkey();
        Closed += (_, _) => app.ResumeHotkey();
        PreviewKeyDown += Pressed;
    }

    private void Pressed(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape) { DialogResult = false; return; }
        var vk = KeyInterop.VirtualKeyFromKey(key);
        // A modifier alone: wait for the main key.
        if (Shortcut.IsModifierVk(vk)) return;
        var mods = Keyboard.Modifiers;
        var pressed = new Shortcut
        {
            Ctrl = mods.HasFlag(ModifierKeys.Control), Alt = mods.HasFlag(ModifierKeys.Alt), Shift = mods.HasFlag(ModifierKeys.Shift),
            Win = Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin),
            Vk = vk,
        };
        if (pressed.Modifiers == s.Shortcut.Modifiers && pressed.Vk == s.Shortcut.Vk) DialogResult = true;
        else status.Text = $"That was {pressed}. Press {s.Shortcut}.";
    }
}
