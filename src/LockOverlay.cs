/*
 * A borderless, topmost, click-through-free WPF window that covers one monitor's bounds. It dims
 * the desktop, shows an animated lock badge and a speech bubble, and can flash the screen edges
 * and shake a frozen screenshot. The constructor builds the visual tree and places the window
 * through Win32 once its handle exists. Intro then runs on Loaded, because its placement math
 * needs ActualWidth and ActualHeight. Callers drive the window afterwards through SetPinDots,
 * SetTries, React and finally Outro. One TranslateTransform is shared by the screenshot image and
 * the canvas, so any shake moves both together.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WinForms = System.Windows.Forms;

namespace EldeRa
{
    // One full-screen window per monitor. It dims the desktop, flies the hologram
    // badge from the top center into the chosen corner, and pops the speech bubble
    // up near the badge on each reaction.
    public sealed class LockOverlay : Window
    {
        /// <summary>
        /// Read throughout for theme, corner, scale, dimming, flashing and text options.
        /// </summary>
        readonly Settings s;
        readonly WinForms.Screen screen;
        readonly bool primary;
        /// <summary>
        /// Hologram colors from Theme.Hologram: main tints the orb and outer ring, glow tints the
        /// core, beam, inner ring and labels.
        /// </summary>
        readonly Color main, glow;

        readonly Canvas canvas = new();
        /// <summary>
        /// Placement math in CornerPos, Intro and React uses these unscaled sizes, even though
        /// BuildBadge scales the badge by BadgeScale.
        /// </summary>
        readonly Grid badge = new() { Width = 150, Height = 186 };    // includes the caption text under the orb
        /// <summary>
        /// Holds a screenshot of this monitor, visible only while React's shake runs.
        /// </summary>
        readonly Image frozen = new() { Stretch = Stretch.Fill, Visibility = Visibility.Collapsed };
        /// <summary>
        /// Starts fully transparent and ignores hit testing; only React raises its opacity.
        /// </summary>
        readonly Grid edges = new() { Opacity = 0, IsHitTestVisible = false };

        readonly Border bubble = new();
        readonly TextBlock bubbleText = new();
        readonly TextBlock title = new(), sub = new(), dots = new(), tries = new();
        readonly Ellipse core = new(), ring1 = new(), ring2 = new();
        readonly Rectangle scan = new();
        readonly TranslateTransform shake = new();

        public LockOverlay(Settings settings, WinForms.Screen scr, bool isPrimary)
        {
            s = settings; screen = scr; primary = isPrimary;
            (main, glow) = Theme.Hologram(s.Theme);

            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true; ShowInTaskbar = false; Topmost = true;
            // DimPercent is clamped to 0..80, so a setting of 120 gives black at 0.8 alpha and a
            // negative one gives a fully clear background.
            Background = Theme.Brush(Colors.Black, Math.Clamp(s.DimPercent, 0, 80) / 100.0);
            ShowActivated = isPrimary;                            // only the primary window takes focus
            Title = "EldeRa";
            // A null Cursor lets WPF use the default pointer; Cursors.None hides it over the
            // window.
            Cursor = s.LetPointerMove ? null : Cursors.None;

            var root = new Grid();
            // Later Grid children draw on top, so the order is screenshot, then edge glow, then
            // badge and bubble.
            root.Children.Add(frozen);                            // frozen desktop behind everything
            root.Children.Add(BuildEdges());
            root.Children.Add(canvas);
            Content = root;

            BuildBadge();
            BuildBubble();
            canvas.Children.Add(badge);
            canvas.Children.Add(bubble);

            frozen.RenderTransform = shake;
            canvas.RenderTransform = shake;                        // shake the whole scene together
            // SourceInitialized fires once the HWND exists, before the window is first shown, so
            // the style and position apply from the start.
            SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                // Adds WS_EX_TOOLWINDOW to the existing extended style, which keeps the window out
                // of the Alt+Tab list.
                Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE, Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE) | Native.WS_EX_TOOLWINDOW);
                var b = screen.Bounds;
                // Sizes the window to the monitor's Screen.Bounds directly with HWND_TOPMOST,
                // instead of going through WPF's Left, Top, Width and Height.
                Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, b.X, b.Y, b.Width, b.Height,
                    (uint)(0x40 | (primary ? 0 : 0x10)));          // show; secondary screens don't activate
            };
            // Intro reads ActualWidth and ActualHeight, which are only meaningful after layout, so
            // it waits for Loaded.
            Loaded += (_, _) => Intro();
        }

        // ---- building blocks -------------------------------------------------
        Grid BuildEdges()
        {
            // With ReduceFlashing set, the grid stays empty and React never animates it.
            if (s.ReduceFlashing) return edges;
            var red = Color.FromArgb(150, Theme.Warn.R, Theme.Warn.G, Theme.Warn.B);
            // Builds one 110-pixel strip along a side, with a gradient running from the red at
            // point a to transparent at point b.
            Rectangle Edge(Point a, Point b, HorizontalAlignment ha, VerticalAlignment va, bool horizontal)
            {
                var rect = new Rectangle
                {
                    Fill = new LinearGradientBrush(red, Colors.Transparent, a, b),
                    HorizontalAlignment = ha, VerticalAlignment = va
                };
                if (horizontal) rect.Height = 110; else rect.Width = 110;
                return rect;
            }
            // Each gradient runs from the outer screen edge inward; the bottom and right strips
            // reverse their points so the red stays on the outside.
            edges.Children.Add(Edge(new(0, 0), new(0, 1), HorizontalAlignment.Stretch, VerticalAlignment.Top, true));
            edges.Children.Add(Edge(new(0, 1), new(0, 0), HorizontalAlignment.Stretch, VerticalAlignment.Bottom, true));
            edges.Children.Add(Edge(new(0, 0), new(1, 0), HorizontalAlignment.Left, VerticalAlignment.Stretch, false));
            edges.Children.Add(Edge(new(1, 0), new(0, 0), HorizontalAlignment.Right, VerticalAlignment.Stretch, false));
            return edges;
        }

        void BuildBadge()
        {
            // The scale pivot sits at 0.4 of the height, which is 74.4 of the 186 pixels, close to
            // the orb's center at 64.
            badge.RenderTransformOrigin = new(0.5, 0.4);
            badge.RenderTransform = new ScaleTransform(s.BadgeScale, s.BadgeScale);
            // The 128-pixel orb sits at the top, leaving the lower 58 pixels of the badge for the
            // caption stack.
            var orb = new Grid { Width = 128, Height = 128, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center };
            // core orb
            orb.Children.Add(new Ellipse
            {
                Fill = new RadialGradientBrush(Color.FromArgb(70, main.R, main.G, main.B), Color.FromArgb(150, 10, 8, 6)),
                Stroke = Theme.Brush(glow, 0.35), StrokeThickness = 1
            });
            // The rings are inset 6 and 20 pixels and dashed, so their rotation in Intro is
            // visible.
            ring1.Margin = new(6); ring1.Stroke = Theme.Brush(main, 0.9); ring1.StrokeThickness = 2.2;
            ring1.StrokeDashArray = new DoubleCollection { 6, 4 };
            ring2.Margin = new(20); ring2.Stroke = Theme.Brush(glow, 0.6); ring2.StrokeThickness = 1.2;
            ring2.StrokeDashArray = new DoubleCollection { 1, 3 };
            foreach (var r in new Ellipse[] { ring1, ring2 })
            {
                // The centered origin makes each ring spin in place; the RotateTransform instance
                // is the one Intro animates.
                r.RenderTransformOrigin = new(0.5, 0.5);
                r.RenderTransform = new RotateTransform();
                orb.Children.Add(r);
            }
            core.Width = core.Height = 54;
            core.Fill = new RadialGradientBrush(Color.FromArgb(230, glow.R, glow.G, glow.B), Color.FromArgb(0, main.R, main.G, main.B))
            { GradientOrigin = new(0.5, 0.45) };
            core.RenderTransformOrigin = new(0.5, 0.5);
            // This ScaleTransform instance is cast and pulsed by Intro, so it must stay a
            // ScaleTransform.
            core.RenderTransform = new ScaleTransform(1, 1);
            orb.Children.Add(core);
            orb.Children.Add(new TextBlock                    // the lock glyph at the center
            {
                Text = "\uE72E", FontFamily = new("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 26, Foreground = Theme.Brush(Colors.White, 0.92),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
            // scan beam, clipped to the orb
            scan.Height = 3; scan.VerticalAlignment = VerticalAlignment.Top; scan.Margin = new(8, 0, 8, 0);
            // A 0-degree gradient runs horizontally, giving a thin line that is transparent at
            // both ends and glow-colored in the middle.
            scan.Fill = new LinearGradientBrush(new GradientStopCollection(), 0);
            ((LinearGradientBrush)scan.Fill).GradientStops.Add(new GradientStop(Colors.Transparent, 0));
            ((LinearGradientBrush)scan.Fill).GradientStops.Add(new GradientStop(glow, 0.5));
            ((LinearGradientBrush)scan.Fill).GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            // Intro animates Y from 4 to 124, sweeping the beam down the 128-pixel orb and back.
            scan.RenderTransform = new TranslateTransform();
            orb.Children.Add(scan);
            // The circle is centered at (64,64) with radius 64, matching the orb, so the beam and
            // rings never draw outside it.
            orb.Clip = new EllipseGeometry(new(64, 64), 64, 64);
            badge.Children.Add(orb);

            // caption under the orb
            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center };
            // The title moves from SCANNING to LOCKED when the fly-in ends, and to UNLOCKED in
            // Outro.
            title.Text = "SCANNING"; title.FontSize = 11; title.FontWeight = FontWeights.Bold; title.Foreground = Theme.Brush(glow);
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 0, Opacity = 0.9 };
            // An empty AwayNote falls back to the fixed caption.
            sub.Text = s.AwayNote.Length > 0 ? s.AwayNote : "EldeRa"; sub.FontSize = 10.5; sub.Foreground = Theme.Brush(Colors.White, 0.85);
            // Each label gets its own clone of the title's shadow rather than sharing one
            // instance.
            sub.HorizontalAlignment = HorizontalAlignment.Center; sub.Effect = title.Effect.Clone();
            dots.FontSize = 13; dots.Foreground = Theme.Brush(glow); dots.HorizontalAlignment = HorizontalAlignment.Center;
            dots.Effect = title.Effect.Clone();
            tries.FontSize = 10; tries.Foreground = Theme.Brush(Theme.Warn); tries.HorizontalAlignment = HorizontalAlignment.Center;
            tries.Effect = title.Effect.Clone();
            labels.Children.Add(title); labels.Children.Add(sub); labels.Children.Add(dots); labels.Children.Add(tries);
            badge.Children.Add(labels);
        }

        void BuildBubble()
        {
            // Trim drops the two-space separator when Emoji or Message is empty; an empty Emoji
            // with "Hi" gives "Hi".
            bubbleText.Text = (s.Emoji + "  " + s.Message).Trim();
            bubbleText.FontSize = 30; bubbleText.FontWeight = FontWeights.Bold;
            bubbleText.Foreground = Theme.Brush(Colors.White);
            bubbleText.FontFamily = new("Segoe UI Variable Display, Segoe UI, Segoe UI Emoji");
            TextOptions.SetTextRenderingMode(bubbleText, TextRenderingMode.Grayscale);
            bubble.Child = bubbleText;
            bubble.Padding = new(26, 12, 26, 14);
            bubble.CornerRadius = new(30);
            bubble.Background = new LinearGradientBrush(Color.FromArgb(235, 40, 14, 12), Color.FromArgb(235, 22, 10, 9), 90);
            bubble.BorderBrush = Theme.Brush(Theme.Warn, 0.8);
            bubble.BorderThickness = new(1.5);
            bubble.Effect = new DropShadowEffect { Color = Theme.Warn, BlurRadius = 30, ShadowDepth = 0, Opacity = 0.55 };
            // Kept invisible and at 0.6 scale until React pops it.
            bubble.Opacity = 0;
            bubble.RenderTransformOrigin = new(0.5, 0.5);
            bubble.RenderTransform = new ScaleTransform(0.6, 0.6);
        }

        // ---- placement & animation ------------------------------------------
        Point CornerPos()
        {
            // The badge keeps a 28-pixel margin, and the bottom corners sit 20 pixels higher
            // still.
            double W = ActualWidth, H = ActualHeight, m = 28;
            double bw = badge.Width, bh = badge.Height;
            // On a 1920x1080 window, topRight gives X = 1920 - 150 - 28 = 1742 and the bottom
            // corners give Y = 1080 - 186 - 28 - 20 = 846; any unrecognized Corner value falls
            // through to bottomRight.
            return s.Corner switch
            {
                "topLeft" => new(m, m),
                "topRight" => new(W - bw - m, m),
                "bottomLeft" => new(m, H - bh - m - 20),
                _ => new(W - bw - m, H - bh - m - 20),     // bottomRight
            };
        }

        void Intro()
        {
            // ambient motion
            ring1.RenderTransform.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(7)) { RepeatBehavior = RepeatBehavior.Forever });
            // The inner ring spins the opposite way on an 11-second period, so the two rings never
            // line up in a fixed pattern.
            ring2.RenderTransform.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(360, 0, TimeSpan.FromSeconds(11)) { RepeatBehavior = RepeatBehavior.Forever });
            // One animation drives both ScaleX and ScaleY, keeping the core round while it
            // breathes between 0.82 and 1.06.
            var pulse = new DoubleAnimation(0.82, 1.06, TimeSpan.FromSeconds(1.4))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
            ((ScaleTransform)core.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            ((ScaleTransform)core.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
            ((TranslateTransform)scan.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(4, 124, TimeSpan.FromSeconds(0.9))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });

            // fly from center to the chosen corner and shrink to size
            double W = ActualWidth, H = ActualHeight;
            // The badge starts horizontally centered and 34 pixels from the top; at W = 1920 that
            // is X = 885.
            double fromLeft = (W - badge.Width) / 2, fromTop = 34;
            Canvas.SetLeft(badge, fromLeft); Canvas.SetTop(badge, fromTop);
            badge.Opacity = 0;
            // The badge fades in over 260 ms, then rests at the top until the move, shrink and
            // vertical animations all start together at 1300 ms.
            badge.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
            var to = CornerPos();
            var move = new DoubleAnimation(fromLeft, to.X, TimeSpan.FromMilliseconds(700))
            { BeginTime = TimeSpan.FromMilliseconds(1300), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            var moveY = new DoubleAnimation(fromTop, to.Y, TimeSpan.FromMilliseconds(700))
            { BeginTime = TimeSpan.FromMilliseconds(1300), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            // The handler is hooked to the X move only; moveY has the same start and duration, so
            // the badge has arrived. It swaps the 0.9-second scan for a calmer 2.6-second sweep.
            move.Completed += (_, _) =>
            {
                title.Text = "LOCKED";
                ((TranslateTransform)scan.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(4, 124, TimeSpan.FromSeconds(2.6)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
            };
            badge.BeginAnimation(Canvas.LeftProperty, move);
            badge.BeginAnimation(Canvas.TopProperty, moveY);
            // During the flight the badge shrinks from 1.25 times BadgeScale down to BadgeScale.
            var shrink = new DoubleAnimation(1.25 * s.BadgeScale, s.BadgeScale, TimeSpan.FromMilliseconds(700))
            { BeginTime = TimeSpan.FromMilliseconds(1300) };
            // Until the shrink begins the badge shows the transform's own value, so it starts there.
            ((ScaleTransform)badge.RenderTransform).ScaleX = ((ScaleTransform)badge.RenderTransform).ScaleY = 1.25 * s.BadgeScale;
            ((ScaleTransform)badge.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
            ((ScaleTransform)badge.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, shrink);
        }

        /// <summary>
        /// Shows one dot per entered digit, capped at 10, so 14 digits show 10 dots and 0 clears
        /// the line.
        /// </summary>
        public void SetPinDots(int n) => dots.Text = n == 0 ? "" : new string('●', Math.Min(n, 10));
        /// <summary>
        /// Shows "1 try" or "3 tries"; the text is empty when ShowTryCount is off or n is not
        /// positive.
        /// </summary>
        public void SetTries(int n) => tries.Text = s.ShowTryCount && n > 0 ? $"{n} {(n == 1 ? "try" : "tries")}" : "";

        // throttled to one per 700 ms per screen
        long lastReaction;
        public bool React(string? text = null)
        {
            // TickCount64 is milliseconds since boot, and lastReaction starts at 0, so the first
            // call passes.
            long now = Environment.TickCount64;
            // A throttled call returns false and changes nothing, which lets the caller tell that
            // it was dropped.
            if (now - lastReaction < 700) return false;
            lastReaction = now;

            // A null text restores the default emoji and message; any other text replaces the
            // bubble's content for this reaction.
            bubbleText.Text = text ?? (s.Emoji + "  " + s.Message).Trim();
            // place the bubble just above (or below, for the top corners) the badge
            double bl = Canvas.GetLeft(badge), bt = Canvas.GetTop(badge);
            // Measuring with unbounded space gives the bubble's natural size for the new text
            // before layout runs.
            bubble.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = bubble.DesiredSize.Width, h = bubble.DesiredSize.Height;
            // The bubble is centered on the badge and clamped to stay 16 pixels inside the window.
            // With the badge at 1742, a 300-wide bubble at W = 1920 wants 1667 but is clamped to
            // 1604. Math.Max keeps the upper bound from dropping below 16 when the bubble is wider
            // than the window.
            double left = Math.Clamp(bl + badge.Width / 2 - w / 2, 16, Math.Max(16, ActualWidth - w - 16));
            // The Canvas getters return the badge's current animated position, so a call during
            // the fly-in places the bubble mid-flight. Top corners put the bubble 12 pixels below
            // the scaled badge height; the others put it 14 pixels above the badge.
            double top = s.Corner.StartsWith("top") ? bt + badge.Height * s.BadgeScale + 12 : bt - h - 14;
            Canvas.SetLeft(bubble, left); Canvas.SetTop(bubble, top);

            // pop scale + hold + fade
            var pop = new DoubleAnimationUsingKeyFrames();
            // The scale runs from 0.6 and overshoots to 1.1 at 160 ms with BackEase, then settles
            // at 1.0 by 260 ms.
            pop.KeyFrames.Add(new EasingDoubleKeyFrame(0.6, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(160)), new BackEase()));
            pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260))));
            ((ScaleTransform)bubble.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            ((ScaleTransform)bubble.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, pop);
            // Opacity rises to 1 by 120 ms, holds until 1700 ms, then fades to 0 at 2100 ms; each
            // new reaction replaces the running fade.
            var life = new DoubleAnimationUsingKeyFrames();
            life.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120))));
            life.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1700))));
            life.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2100))));
            bubble.BeginAnimation(OpacityProperty, life);

            // shake amount
            double amp = s.ReduceFlashing ? 6 : 16;
            // If the capture fails, the bubble and edge flash still run but nothing shakes.
            if (TakePicture())                                    // capture after the bubble pop starts
            {
                frozen.Visibility = Visibility.Visible;            // cut to the frozen desktop, then shake it
                var shakeAnim = new DoubleAnimationUsingKeyFrames();
                // The offsets decay toward 0; seven keyframes at 55-millisecond steps end the
                // shake at 385 ms.
                double[] off = [-amp, amp, -amp * 0.7, amp * 0.6, -amp * 0.35, amp * 0.2, 0];
                for (int i = 0; i < off.Length; i++)
                    shakeAnim.KeyFrames.Add(new EasingDoubleKeyFrame(off[i], KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(55 * (i + 1)))));
                // After the shake, the screenshot is hidden and its reference dropped, so the
                // image is held only during the shake.
                shakeAnim.Completed += (_, _) => { frozen.Visibility = Visibility.Collapsed; frozen.Source = null; };
                // Animating the shared transform moves the screenshot and the badge canvas
                // together.
                shake.BeginAnimation(TranslateTransform.XProperty, shakeAnim);
            }
            if (!s.ReduceFlashing)
            {
                // The edges flash to 0.85 opacity by 120 ms, then ease out to 0 by 650 ms.
                var edgeAnim = new DoubleAnimationUsingKeyFrames();
                edgeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0.85, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120))));
                edgeAnim.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(650)), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                edges.BeginAnimation(OpacityProperty, edgeAnim);
            }
            return true;
        }

        /// <summary>
        /// Copies this monitor's bounds through GDI+ into a bitmap and converts it to an HBITMAP
        /// wrapped as a WPF BitmapSource. The BitmapSource is frozen before being assigned to the
        /// image. Any exception makes it return false, leaving the image source untouched.
        /// </summary>
        bool TakePicture()
        {
            try
            {
                var b = screen.Bounds;
                using var bmp = new System.Drawing.Bitmap(b.Width, b.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                    g.CopyFromScreen(b.X, b.Y, 0, 0, b.Size);
                var hb = bmp.GetHbitmap();
                try
                {
                    // Int32Rect.Empty takes the whole bitmap.
                    var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hb, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    src.Freeze();
                    frozen.Source = src;
                }
                finally { DeleteObject(hb); }
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Frees the HBITMAP that GetHbitmap hands to the caller, once WPF has built its own copy.
        /// </summary>
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr o);

        /// <summary>
        /// The ok color shows the unlock, and dots is cleared. The badge pops to 1.15 times its
        /// size and back over 440 ms, and the window fades from 450 ms to 830 ms. The done callback
        /// runs only after the fade, and the window itself is not closed here.
        /// </summary>
        public void Outro(Action done)
        {
            title.Text = "UNLOCKED"; title.Foreground = Theme.Brush(Theme.Ok);
            dots.Text = "";
            ring1.Stroke = Theme.Brush(Theme.Ok, 0.9);
            var pop = new DoubleAnimation(s.BadgeScale, s.BadgeScale * 1.15, TimeSpan.FromMilliseconds(220))
            {
                AutoReverse = true
            };
            ((ScaleTransform)badge.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            ((ScaleTransform)badge.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, pop);
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(380)) { BeginTime = TimeSpan.FromMilliseconds(450) };
            fade.Completed += (_, _) => done();
            BeginAnimation(OpacityProperty, fade);
        }
    }
}
