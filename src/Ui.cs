/*
 * Builds the app's WPF surfaces in code rather than XAML, with every colour coming through
 * Theme.Brush and text set in the Font or Icons families. Style prepares a window, and Card stacks
 * a title, an optional subtitle and any child elements inside a rounded panel. Button, Toggle,
 * Chips, Input, PinBox and SliderRow each return a finished control and report user changes only
 * through the callback passed in. Toggle and Chips keep their current selection in captured locals
 * and repaint themselves on every click before notifying the caller. Nothing is shared between
 * calls except the two font fields, so each control is independent.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace EldeRa;

/// <summary>Builders for consistently dark, rounded Windows 11-style surfaces.</summary>
public static class Ui
{
    /// <summary>
    /// Comma-separated fallback list: WPF tries each face in order for every glyph, so characters
    /// missing from the text faces, such as emoji, fall through to the last face.
    /// </summary>
    public static readonly FontFamily Font = new("Segoe UI Variable Text, Segoe UI, Segoe UI Emoji");
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Native DWM call; its HRESULT is returned but ignored by the only caller below.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint h, int attr, ref int value, int size);

    /// <summary>Apply the global look to a window: dark caption, transparent-friendly background.</summary>
    public static void Style(Window w, string title, double width, double height)
    {
        w.Title = title;
        w.Width = width;
        w.Height = height;
        w.Background = Theme.Brush(Theme.Night);
        w.FontFamily = Font;
        w.Foreground = Theme.Brush(Theme.Text);
        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.UseLayoutRounding = true;
        // Any failure to load the packed icon is swallowed, so the window keeps its default icon
        // instead of throwing during setup.
        try { w.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/nana.ico")); } catch { }

        // The native handle is zero until SourceInitialized, so the dark caption can only be
        // applied here; Style must therefore run before the window is shown, or this handler never
        // fires.
        w.SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
            int dark = 1;
            // The return code is discarded, so if the attribute is refused the caption simply
            // stays in its default colours.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        };
    }

    /// <summary>
    /// Each call creates its own frozen brush via Theme.Brush; wrap defaults to true, so pass wrap:
    /// false for single-line labels such as chip text.
    /// </summary>
    public static TextBlock Text(string t, double size = 13, bool bold = false, Color? color = null, bool wrap = true) => new()
    {
        Text = t,
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        FontFamily = Font,
        Foreground = Theme.Brush(color ?? Theme.Text),
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    /// <summary>
    /// BottomMargin is the extension in UiExtensions below; it sets only the bottom margin and
    /// returns the same element, so it can be chained.
    /// </summary>
    public static TextBlock Kicker(string t) => Text(t.ToUpperInvariant(), 10.5, true, Theme.Ember).BottomMargin(4);

    /// <summary>
    /// When sub is null, an 8-pixel spacer replaces the subtitle so the children still sit a little
    /// below the title; the 12-pixel bottom margin spaces consecutive cards.
    /// </summary>
    public static Border Card(string title, string? sub, params UIElement[] children)
    {
        var body = new StackPanel();
        body.Children.Add(Text(title, 15, true));
        if (sub != null)
        {
            var subText = Text(sub, 12, color: Theme.Muted);
            subText.Margin = new Thickness(0, 2, 0, 10);
            body.Children.Add(subText);
        }
        else body.Children.Add(new Border { Height = 8 });
        foreach (var c in children) body.Children.Add(c);
        return new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(18, 16, 18, 16),
            CornerRadius = new CornerRadius(14),
            Background = Theme.Brush(Theme.Panel),
            BorderBrush = Theme.Brush(Theme.Line),
            BorderThickness = new Thickness(1),
            Child = body,
        };
    }

    /// <summary>Soft pill button, primary uses the ember gradient.</summary>
    public static Button Button(string label, Action onClick, bool primary = false, string? icon = null)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        // The icon is a glyph string drawn in the Icons font, with a right margin separating it
        // from the label.
        if (icon != null)
            content.Children.Add(new TextBlock { Text = icon, FontFamily = Icons, FontSize = 13, Margin = new Thickness(0, 1, 7, 0), VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = label, FontFamily = Font, FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });

        // The custom template replaces the default chrome, so Background, BorderBrush and Padding
        // set here only take effect through the template's TemplatedParent bindings.
        var btn = new Button
        {
            Content = content,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(16, 8, 16, 8),
            Cursor = Cursors.Hand,
            Template = PillTemplate(),
            Background = primary
                ? new LinearGradientBrush(Theme.Ember, Color.FromRgb(255, 178, 107), 0)
                : Theme.Brush(Color.FromRgb(36, 27, 21)),
            Foreground = Theme.Brush(primary ? Color.FromRgb(26, 15, 8) : Theme.Text),
            BorderBrush = Theme.Brush(primary ? Theme.Ember : Theme.Line),
        };
        // The routed event arguments are dropped; onClick receives nothing and cannot tell which
        // button fired.
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// A fresh template is built on every call, so each button owns its own visual tree.
    /// </summary>
    private static ControlTemplate PillTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border));
        // A radius of 999 exceeds half of any button height, so WPF clamps it and the ends become
        // full semicircles.
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(999));
        bd.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        bd.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        bd.AppendChild(cp);
        t.VisualTree = bd;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.88));
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
        // Both triggers set Opacity; the later one wins when both are active, so a disabled button
        // under the mouse stays at 0.4, not 0.88.
        t.Triggers.Add(hover);
        t.Triggers.Add(disabled);
        return t;
    }

    /// <summary>Animated on/off switch inside a label slot.</summary>
    public static Grid Toggle(string label, string? hint, bool value, Action<bool> changed)
    {
        // The switch state lives in this captured local, not in the caller; the initial value is
        // copied and flipped only by clicks.
        bool on = value;
        // A transparent background, unlike a null one, makes the empty parts of the row
        // hit-testable, so clicking anywhere on the row toggles it.
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6), Cursor = Cursors.Hand, Background = Brushes.Transparent };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        text.Children.Add(Text(label, 13));
        if (hint != null) text.Children.Add(Text(hint, 11.5, color: Theme.Muted));
        grid.Children.Add(text);

        var track = new Border { Width = 42, Height = 24, CornerRadius = new CornerRadius(12), VerticalAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(1) };
        // The knob rests at its 4-pixel left inset; Paint slides it through the TranslateTransform
        // rather than by changing its margin.
        var knob = new Ellipse { Width = 16, Height = 16, Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4, 0, 0, 0), RenderTransform = new TranslateTransform() };
        track.Child = knob;
        Grid.SetColumn(track, 1);
        grid.Children.Add(track);

        void Paint(bool animate)
        {
            track.Background = Theme.Brush(on ? Theme.Ember : Color.FromRgb(42, 33, 26));
            track.BorderBrush = Theme.Brush(on ? Theme.Ember : Theme.Line);
            // Off leaves the knob at x = 4; on shifts it 18 pixels to x = 22, within the 42-pixel
            // track.
            double target = on ? 18 : 0;
            ((TranslateTransform)knob.RenderTransform).BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(target, TimeSpan.FromMilliseconds(animate ? 160 : 0)) { EasingFunction = new CubicEase() });
        }
        // The first paint uses a 0 ms animation so the starting state appears without motion; the
        // animation still holds the value, which later animations take over.
        Paint(false);

        // The order matters: the state flips, the switch repaints, and only then does changed
        // receive the new value.
        grid.MouseLeftButtonUp += (_, _) => { on = !on; Paint(true); changed(on); };
        return grid;
    }

    /// <summary>Rounded chips, one per option, the chosen one lit up in ember.</summary>
    public static WrapPanel Chips<T>(IEnumerable<(T Value, string Label)> items, T chosen, Action<T> picked, Func<T, Color?>? dot = null)
    {
        // chosen is reassigned on each click, and Paint compares every chip's value against it, so
        // exactly the chips equal to the pick light up; duplicate values light together.
        var wrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        var all = new List<(Border b, T v)>();
        void Paint()
        {
            foreach (var (b, v) in all)
            {
                // EqualityComparer<T>.Default handles null values and value types without boxing,
                // so T may be a nullable or a struct.
                bool sel = EqualityComparer<T>.Default.Equals(v, chosen);
                b.Background = Theme.Brush(sel ? Color.FromArgb(255, 58, 34, 20) : Color.FromRgb(32, 24, 19));
                b.BorderBrush = Theme.Brush(sel ? Theme.Ember : Theme.Line);
            }
        }
        foreach (var (value, label) in items)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            // dot is optional and may return null for a given value, in which case that chip shows
            // only its label.
            var d = dot?.Invoke(value);
            if (d != null)
                sp.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = Theme.Brush(d.Value), Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(Text(label, 12.5, wrap: false));
            var chip = new Border
            {
                Child = sp,
                CornerRadius = new CornerRadius(999),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
            };
            chip.MouseLeftButtonUp += (_, _) => { chosen = value; Paint(); picked(value); };
            all.Add((chip, value));
            wrap.Children.Add(chip);
        }
        // Chips have no background until this first paint, which colours them all from the initial
        // chosen value.
        Paint();
        return wrap;
    }

    /// <summary>Dark single-line text box.</summary>
    public static TextBox Input(string value, Action<string> changed, int max = 60)
    {
        // MaxLength limits only what the user types; a longer initial value set through Text is
        // kept as given.
        var box = new TextBox
        {
            Text = value,
            MaxLength = max,
            FontFamily = Font,
            FontSize = 13.5,
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 4, 0, 6),
            Background = Theme.Brush(Color.FromRgb(16, 12, 9)),
            Foreground = Theme.Brush(Theme.Text),
            BorderBrush = Theme.Brush(Theme.Line),
            CaretBrush = Theme.Brush(Theme.Ember),
        };
        // Fires on every edit, paste or deletion, and the callback always receives the whole
        // current text rather than the change.
        box.TextChanged += (_, _) => changed(box.Text);
        return box;
    }

    /// <summary>Numeric PIN box; non-digit input is rejected at preview.</summary>
    public static PasswordBox PinBox()
    {
        var box = new PasswordBox
        {
            MaxLength = 10,
            FontSize = 18,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 4, 0, 6),
            PasswordChar = '●',
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = Theme.Brush(Color.FromRgb(16, 12, 9)),
            Foreground = Theme.Brush(Theme.Text),
            BorderBrush = Theme.Brush(Theme.Line),
            CaretBrush = Theme.Brush(Theme.Ember),
        };
        // Marking the event handled drops the typed text; char.IsDigit accepts any Unicode decimal
        // digit, and only the first character of each input chunk is tested.
        box.PreviewTextInput += (_, e) => e.Handled = !char.IsDigit(e.Text, 0);
        return box;
    }

    /// <summary>
    /// Lays out a 150-pixel label, a stretching slider and a 70-pixel value column; fmt formats
    /// both the starting value and every later one.
    /// </summary>
    public static Grid SliderRow(string label, double min, double max, double value, Func<double, string> fmt, Action<double> changed)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        grid.Children.Add(Text(label, 13));
        // Snapping with TickFrequency 1 keeps the value on whole steps from the minimum, so a 0 to
        // 10 slider yields only 0, 1, up to 10.
        var s = new Slider { Minimum = min, Maximum = max, Value = value, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Brush(Theme.Ember) };
        var val = Text(fmt(value), 12.5, true, Theme.Ember, false);
        val.HorizontalAlignment = HorizontalAlignment.Right;
        val.VerticalAlignment = VerticalAlignment.Center;
        // The label is updated before changed runs, and both receive the already-snapped value.
        s.ValueChanged += (_, e) => { val.Text = fmt(e.NewValue); changed(e.NewValue); };
        Grid.SetColumn(s, 1);
        Grid.SetColumn(val, 2);
        grid.Children.Add(s);
        grid.Children.Add(val);
        return grid;
    }
}

/// <summary>
/// A file-local class, so BottomMargin is usable only inside this file.
/// </summary>
static file class UiExtensions
{
    /// <summary>
    /// Replaces the whole margin, clearing any left, top or right margin already set, and returns
    /// the same element so calls can be chained.
    /// </summary>
    public static T BottomMargin<T>(this T e, double v) where T : FrameworkElement { e.Margin = new Thickness(0, 0, 0, v); return e; }
}
