using System.Windows;
using System.Windows.Controls;

namespace EldeRa;

/// <summary>The PIN prompts: the current PIN before something that needs it, or a new one.</summary>
public static class PinDialog
{
    /// <summary>True only once the current PIN is typed; Cancel or Esc gives false.</summary>
    public static bool Verify(Settings s, string prompt, Window owner)
    {
        var box = Ui.PinBox();
        var error = Ui.Text("", 12, false, Theme.Warn);
        return Ask(owner, prompt, box, new UIElement[] { box, error }, () =>
        {
            if (s.CheckPin(box.Password)) return true;
            error.Text = "Wrong PIN";
            box.Clear();
            box.Focus();
            return false;
        });
    }

    /// <summary>A new PIN of 4 to 10 digits, typed twice alike; Cancel or Esc gives null.</summary>
    public static string? AskNew(Window owner)
    {
        var first = Ui.PinBox();
        var again = Ui.PinBox();
        var error = Ui.Text("", 12, false, Theme.Warn);
        var ok = Ask(owner, "Choose a PIN of 4 to 10 digits, then type it again.", first,
            new UIElement[] { first, again, error }, () =>
            {
                error.Text = !Settings.PinLooksOk(first.Password) ? "The PIN must be 4 to 10 digits."
                    : again.Password != first.Password ? "The two PINs are not the same." : "";
                return error.Text.Length == 0;
            });
        return ok ? first.Password : null;
    }

    /// <summary>Enter confirms through <paramref name="accept"/>, which keeps the dialog open by returning false.</summary>
    private static bool Ask(Window owner, string prompt, Control focus, UIElement[] fields, Func<bool> accept)
    {
        var w = new Window();
        Ui.Style(w, "EldeRa", 400, 300);
        w.Owner = owner;
        w.ResizeMode = ResizeMode.NoResize;
        w.SizeToContent = SizeToContent.Height;
        var p = new StackPanel { Margin = new Thickness(22) };
        p.Children.Add(Ui.Text(prompt, 15, true));
        foreach (var f in fields) p.Children.Add(f);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var ok = Ui.Button("OK", () => { if (accept()) w.DialogResult = true; }, true);
        ok.IsDefault = true;
        // IsCancel closes the dialog with false, on a click or on Esc.
        var cancel = Ui.Button("Cancel", () => { });
        cancel.IsCancel = true;
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        p.Children.Add(buttons);
        w.Content = p;
        w.Loaded += (_, _) => focus.Focus();
        return w.ShowDialog() == true;
    }
}
