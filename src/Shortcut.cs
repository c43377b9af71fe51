/*
 * Holds the global shortcut's modifier flags and virtual key, defaulting to Ctrl+Alt+N. It turns
 * them into a modifier bitmask, a validity check and display text such as "Ctrl + Alt + Shift +
 * F11".
 */
using System.Text;
using System.Windows.Input;

namespace EldeRa;

/// <summary>The global shortcut — remembered between runs.</summary>
public sealed class Shortcut
{
    public bool Ctrl { get; set; } = true;
    public bool Alt { get; set; } = true;
    public bool Shift { get; set; }
    public bool Win { get; set; }
    public int Vk { get; set; } = 0x4E; // N

    /// <summary>
    /// Each modifier sets one bit. For example, Ctrl+Alt gives 0x3 and adding Shift gives 0x7.
    /// </summary>
    public uint Modifiers =>
        (Ctrl ? 0x2u : 0) | (Alt ? 0x1u : 0) | (Shift ? 0x4u : 0) | (Win ? 0x8u : 0);

    /// <summary>
    /// Shift alone does not count as a modifier. Shift+N is invalid, and a modifier key used as the
    /// main key is rejected.
    /// </summary>
    public bool Valid => Vk != 0 && (Ctrl || Alt || Win) && !IsModifierVk(Vk);

    /// <summary>The first-run shortcut, Ctrl + Alt + N.</summary>
    public static Shortcut Default() => new();

    public static bool IsModifierVk(int vk) =>
        vk is 0x10 or 0x11 or 0x12 or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5 or 0x5B or 0x5C;

    public override string ToString()
    {
        var sb = new StringBuilder();
        if (Ctrl) sb.Append("Ctrl + ");
        if (Alt) sb.Append("Alt + ");
        if (Shift) sb.Append("Shift + ");
        if (Win) sb.Append("Win + ");
        var key = KeyInterop.KeyFromVirtualKey(Vk);
        // Digit keys are mapped by hand because their Key names would print as D0 to D9.
        sb.Append(key switch
        {
            >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
            Key.OemTilde => "`",
            Key.OemPeriod => ".",
            Key.OemComma => ",",
            _ => key.ToString()
        });
        return sb.ToString();
    }
}
