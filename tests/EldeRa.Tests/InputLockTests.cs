/*
 * Drives InputLock.Key and InputLock.Mouse directly, without installing hooks. Every event the
 * lock raises is appended to seen, so each test can assert the exact sequence and also what was
 * swallowed.
 */
using EldeRa;
using Xunit;

namespace EldeRa.Tests;

public sealed class InputLockTests
{
    /// <summary>
    /// These are the left-hand modifier codes, which Key treats like the generic ones.
    /// </summary>
    private const int Ctrl = 0xA2, Alt = 0xA4, Shift = 0xA0, N = 0x4E, Enter = 0x0D;
    private readonly InputLock input = new();
    private readonly List<string> seen = new();
    /// <summary>
    /// Press advances this by 1000 ms, more than the 700 ms burst window, so every try gets
    /// reported.
    /// </summary>
    private uint now = 100_000;

    public InputLockTests()
    {
        input.Intruded += k => seen.Add(k);
        input.ShortcutPressed += () => seen.Add("shortcut");
        input.PinChanged += n => seen.Add("dots " + n);
        input.PinEntered += p => seen.Add("pin " + p);
    }

    /// <summary>
    /// Sends a down and then an up, checking that the up always passes through.
    /// </summary>
    private bool Press(int vk)
    {
        var swallowed = input.Key(vk, true, now);
        Assert.False(input.Key(vk, false, now));
        now += 1000;
        return swallowed;
    }

    [Fact]
    public void Digits_then_enter_hand_on_the_pin()
    {
        // Top-row and keypad digits both add to the PIN; keypad 0x62 becomes '2'.
        foreach (var vk in new[] { 0x34, 0x38, 0x62, 0x36 }) Assert.True(Press(vk));   // 4, 8, keypad 2, 6
        Press(Enter);
        Assert.Equal(new[] { "dots 1", "dots 2", "dots 3", "dots 4", "pin 4826" }, seen);
        // With the PIN now empty, Enter is no longer a submit and counts as a "key" try.
        Press(Enter);
        Assert.Equal("key", seen[^1]);
    }

    [Fact]
    public void The_shortcut_unlocks_only_with_its_exact_modifiers_and_when_allowed()
    {
        // Ctrl+Alt+N matches the default Shortcut, as the expected "shortcut" shows. Adding Shift,
        // or leaving only Ctrl, breaks the exact comparison of every modifier.
        input.Key(Ctrl, true, now);
        input.Key(Alt, true, now);
        Press(N);
        input.Key(Shift, true, now);
        Press(N);
        input.Key(Shift, false, now);
        input.Key(Alt, false, now);
        Press(N);
        Assert.Equal(new[] { "shortcut", "key", "key" }, seen);

        seen.Clear();
        // Ctrl was never released, so Alt+N matches again; without ShortcutUnlocks that match is
        // reported as a try.
        input.ShortcutUnlocks = false;
        input.Key(Alt, true, now);
        Press(N);
        Assert.Equal(new[] { "key" }, seen);
    }

    [Fact]
    public void Keys_buttons_wheel_and_moves_are_tries_and_ups_pass()
    {
        Assert.True(input.Key(Ctrl, true, now));
        Assert.False(input.Key(Ctrl, false, now));
        Assert.True(Press(0x41));
        Assert.True(input.Mouse(0x204, now));
        Assert.False(input.Mouse(0x205, now));
        Assert.True(input.Mouse(0x20A, now));
        Assert.True(input.Mouse(0x200, now));
        Assert.Equal(new[] { "key", "click", "wheel", "move" }, seen);

        input.LetPointerMove = true;
        Assert.False(input.Mouse(0x200, now + 5000));
        Assert.Equal(4, seen.Count);
    }

    [Fact]
    public void Backspace_takes_a_digit_escape_clears_and_ten_is_the_most()
    {
        // Twelve presses give dots 1 to 10 and then dots 10 twice. Skip(11) starts at the last of
        // those.
        for (int i = 0; i < 12; i++) Press(0x31);
        Press(0x08);
        Press(0x1B);
        Press(0x32);
        Press(Enter);
        Assert.Equal(new[] { "dots 10", "dots 9", "dots 0", "dots 1", "pin 2" }, seen.Skip(11));
    }

    [Fact]
    public void A_burst_counts_once_per_kind_within_700_ms()
    {
        // At 1000 the move is reported. At 1699, 699 ms later, it is dropped, but the wheel is a
        // separate kind and is reported. 1700 is reported, being 700 ms on, and 2000 is dropped.
        input.Mouse(0x200, 1000);
        input.Mouse(0x200, 1699);
        input.Mouse(0x20A, 1699);
        input.Mouse(0x200, 1700);
        input.Mouse(0x200, 2000);
        Assert.Equal(new[] { "move", "wheel", "move" }, seen);
    }
}
