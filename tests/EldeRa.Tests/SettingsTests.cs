/*
 * Tests Settings and Shortcut with ELDERA_DATA pointing at a fresh temporary folder for each test
 * instance, so Save and Load touch only that folder. The tests cover PIN checking and format
 * rules, a save-and-load round trip, recovery from a broken file, and the repairs Load makes.
 * Dispose clears the variable and deletes the folder.
 */
using EldeRa;
using Xunit;

// ELDERA_DATA is process-wide, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldeRa.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "eldera-" + Guid.NewGuid().ToString("N"));
    private string File => Path.Combine(dir, "settings.json");

    /// <summary>
    /// Set before any Settings call, since Settings.Path follows this variable.
    /// </summary>
    public SettingsTests() => Environment.SetEnvironmentVariable("ELDERA_DATA", dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ELDERA_DATA", null);
        // The folder only exists when a test saved or wrote into it.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    [Fact]
    public void A_set_pin_opens_and_nothing_else_does()
    {
        var s = new Settings();
        // With no PIN set, every candidate is refused, the empty string included.
        Assert.False(s.CheckPin(""));
        Assert.False(s.CheckPin("4826"));
        s.SetPin("4826");
        Assert.True(s.CheckPin("4826"));
        Assert.False(s.CheckPin("4827"));
        Assert.False(s.CheckPin(""));
    }

    [Fact]
    public void Pin_rules()
    {
        // Valid PINs are 4 to 10 digits. The weak cases here are one repeated digit and runs going
        // up or down by one; 9012 shows that a run through 0 is not counted.
        Assert.True(Settings.PinLooksOk("1357"));
        Assert.True(Settings.PinLooksOk("1357913579"));
        Assert.False(Settings.PinLooksOk("135"));
        Assert.False(Settings.PinLooksOk("13579135791"));
        Assert.False(Settings.PinLooksOk("13a7"));
        Assert.True(Settings.PinIsWeak("7777"));
        Assert.True(Settings.PinIsWeak("3456"));
        Assert.True(Settings.PinIsWeak("8765"));
        Assert.False(Settings.PinIsWeak("9012"));
        Assert.False(Settings.PinIsWeak("4826"));
    }

    [Fact]
    public void Saved_settings_load_again_with_the_pin()
    {
        var s = new Settings { Message = "Hands off", AutoUnlockMinutes = 15, Shortcut = new Shortcut { Ctrl = true, Alt = false, Win = true, Vk = 0x4C } };
        s.SetPin("4826");
        s.AddIntrusion("wheel");
        s.Save();
        // The file is settings.json inside the ELDERA_DATA folder.
        Assert.Equal(File, Settings.Path);

        var back = Settings.Load();
        Assert.Equal("Hands off", back.Message);
        Assert.Equal(15, back.AutoUnlockMinutes);
        Assert.True(back.Shortcut.Win && back.Shortcut.Ctrl && !back.Shortcut.Alt && back.Shortcut.Vk == 0x4C);
        Assert.True(back.CheckPin("4826"));
        // The recorded intrusion survives the round trip along with its kind.
        Assert.Equal("wheel", Assert.Single(back.LastIntrusions).Kind);
    }

    [Fact]
    public void An_unreadable_file_gives_defaults_and_is_kept_as_broken()
    {
        Directory.CreateDirectory(dir);
        System.IO.File.WriteAllText(File, "{ not json");

        var s = Settings.Load();
        Assert.False(s.HasPin);
        Assert.Equal("Na na naaa", s.Message);
        // Load keeps the unreadable text beside the settings file with a .broken suffix.
        Assert.Equal("{ not json", System.IO.File.ReadAllText(File + ".broken"));
    }

    [Fact]
    public void Load_replaces_a_bad_shortcut_and_drops_auto_unlock_without_a_pin()
    {
        Directory.CreateDirectory(dir);
        // A Shift-only shortcut is invalid and is replaced by Ctrl+Alt+N. A 30-minute auto-unlock
        // is dropped to 0 because no PIN is set.
        System.IO.File.WriteAllText(File, """{ "AutoUnlockMinutes": 30, "Shortcut": { "Ctrl": false, "Alt": false, "Shift": true, "Vk": 65 } }""");

        var s = Settings.Load();
        Assert.Equal(0, s.AutoUnlockMinutes);
        Assert.True(s.Shortcut.Ctrl && s.Shortcut.Alt && !s.Shortcut.Shift && s.Shortcut.Vk == 0x4E);
    }

    [Fact]
    public void Shortcut_needs_ctrl_alt_or_win_and_a_key_that_is_no_modifier()
    {
        // A valid shortcut needs Ctrl, Alt or Win plus a nonzero key that is not a modifier; 0xA2
        // counts as a modifier.
        Assert.True(new Shortcut().Valid);
        Assert.True(new Shortcut { Ctrl = false, Alt = false, Win = true }.Valid);
        Assert.False(new Shortcut { Ctrl = false, Alt = false, Shift = true }.Valid);
        Assert.False(new Shortcut { Vk = 0 }.Valid);
        Assert.False(new Shortcut { Vk = 0xA2 }.Valid);
    }
}
