using System.IO;
using System.Windows.Media;

namespace EldeRa;

/// <summary>
/// The app's palette: midnight base, ember accents, plus a two-tone glow per hologram
/// and a few short synthesised sounds.
/// </summary>
public static class Theme
{
    public static readonly Color Night = Color.FromRgb(13, 9, 7);
    public static readonly Color Panel = Color.FromRgb(23, 17, 13);
    public static readonly Color Line = Color.FromRgb(51, 39, 31);
    public static readonly Color Text = Color.FromRgb(244, 238, 232);
    public static readonly Color Muted = Color.FromRgb(168, 154, 142);
    public static readonly Color Ember = Color.FromRgb(255, 138, 61);
    public static readonly Color Warn = Color.FromRgb(255, 90, 79);
    public static readonly Color Ok = Color.FromRgb(74, 222, 128);

    /// Two-tone glow for each hologram.
    public static (string Id, string Name, Color Glow, Color Soft)[] Holograms =
    {
        ("ember", "Ember", Ember, Color.FromRgb(255, 178, 107)),
        ("cyan", "Cyan", Color.FromRgb(56, 217, 255), Color.FromRgb(155, 240, 255)),
        ("violet", "Violet", Color.FromRgb(155, 132, 255), Color.FromRgb(201, 189, 255)),
        ("lime", "Lime", Color.FromRgb(140, 245, 90), Color.FromRgb(200, 255, 168)),
    };

    /// <summary>
    /// Looks up a hologram's two glow colours by exact, case-sensitive id; an unknown or null id
    /// falls back to the first entry rather than throwing.
    /// </summary>
    public static (Color Glow, Color Soft) Hologram(string id)
    {
        foreach (var h in Holograms)
            if (h.Id == id) return (h.Glow, h.Soft);
        return (Holograms[0].Glow, Holograms[0].Soft);
    }

    public static SolidColorBrush Brush(Color c, double alpha = 1)
    {
        // Alpha is scaled to a byte and truncated, so 0.5 gives 127; values outside 0 to 1 wrap
        // around instead of clamping.
        var b = new SolidColorBrush(Color.FromArgb((byte)(alpha * 255), c.R, c.G, c.B));
        // Freezing makes the brush read-only, so it can be shared across elements and threads.
        b.Freeze();
        return b;
    }

    // --- sounds: short tones synthesised in memory (nothing to install) ---

    /// <summary>three quick falling notes</summary>
    public static void PlayNana()
    {
        // Each player is built once on first use and reused after that; any playback failure is
        // swallowed so a missing audio device never interrupts the caller.
        try { (nana ??= new System.Media.SoundPlayer(Tones((660, .13), (660, .13), (494, .34)))).Play(); }
        catch { }
    }

    /// <summary>brighter, two rising notes: the restriction has ended</summary>
    public static void PlayUnlock()
    {
        try { (chime ??= new System.Media.SoundPlayer(Tones((523, .09), (784, .18)))).Play(); }
        catch { }
    }

    /// <summary>a lower note: she's back on duty</summary>
    public static void PlayLock()
    {
        try { (lockSnd ??= new System.Media.SoundPlayer(Tones((784, .08), (523, .16)))).Play(); }
        catch { }
    }

    /// <summary>
    /// These stay null until the matching Play method first runs.
    /// </summary>
    private static System.Media.SoundPlayer? nana, chime, lockSnd;

    /// <summary>a plucky little sine blip, each note eased in and out so there's no
    /// click at the join, plus a quieter octave up to give it shape</summary>
    private static MemoryStream Tones(params (double Hz, double Seconds)[] notes)
    {
        const int rate = 22050;
        var samples = new List<short>();
        foreach (var (hz, sec) in notes)
        {
            // Note length in samples: 0.13 s at 22050 Hz is 2866 samples.
            int n = (int)(rate * sec);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)rate;
                // Linear fade-in over the first 10 ms and fade-out over the last 40 ms (220 and
                // 882 samples at this rate); the product stays at 1 in between.
                double env = Math.Min(1, i / (rate * .010)) * Math.Min(1, (n - i) / (rate * .040));
                // The fundamental at 0.7 plus its octave at 0.15 peaks at 0.85, and the overall
                // 0.35 scale caps v near 0.30, so the cast to short never overflows.
                double v = (Math.Sin(2 * Math.PI * hz * t) * .7 + Math.Sin(2 * Math.PI * hz * 2 * t) * .15) * env * .35;
                samples.Add((short)(v * short.MaxValue));
            }
            // 0.03 s of silence is 662 zero samples (the loop runs while s < 661.5).
            for (int s = 0; s < rate * .03; s++) samples.Add(0); // tiny gap between notes
        }
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The RIFF size is the 36 header bytes after this field plus the data bytes; each 16-bit
        // sample takes 2 bytes.
        w.Write("RIFF"u8); w.Write(36 + samples.Count * 2);
        w.Write("WAVE"u8); w.Write("fmt "u8); w.Write(16);
        // PCM format 1, mono, 22050 Hz, byte rate = rate × 2 because each frame is one 2-byte
        // sample.
        w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2);
        // Block align is 2 bytes per frame, at 16 bits per sample.
        w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Count * 2);
        foreach (var s in samples) w.Write(s);
        // Rewinds so SoundPlayer reads the stream from the WAV header.
        ms.Position = 0;
        return ms;
    }
}
