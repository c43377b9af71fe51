using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EldeRa;

public enum Corner { TopLeft, TopRight, BottomLeft, BottomRight }

public class Intrusion
{
    public DateTime At { get; set; } = DateTime.Now;
    public string Kind { get; set; } = "";
}

public class UsbKeyInfo
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.Now;
    /// <summary>Public key blob for Windows-Hello keys (validated through the token, never used as a secret).</summary>
    public byte[]? PublicKey { get; set; }
}

/// <summary>
/// All settings. Everything that authorises something is stored as a salted SHA-256 hash, never in the clear.
/// Saved as plain JSON in the user's AppData folder - no admin rights needed, per-user.
/// </summary>
public class Settings
{
    public int Schema { get; set; } = 1;

    public Shortcut Shortcut { get; set; } = Shortcut.Default();
    public bool StrictUnlock { get; set; }

    public string? Salt { get; set; } = Guid.NewGuid().ToString("N");
    public string? PinHash { get; set; }
    public string? RecoveryHash { get; set; }

    public bool LockOnStart { get; set; } = true;
    public bool StartWithWindows { get; set; }

    public bool UnlockWithKey { get; set; }
    public bool LockWhenKeyPulled { get; set; }
    public List<UsbKeyInfo> UsbKeys { get; set; } = new();

    public string Message { get; set; } = "Na na naaa";
    public string Emoji { get; set; } = "🙅";
    public string Theme { get; set; } = "ember";
    public string Corner { get; set; } = EldeRa.Corner.BottomRight.ToString();
    /// <summary>Size of the hologram badge: 0.8 (small) .. 1.6 (big).</summary>
    public double BadgeScale { get; set; } = 1.0;
    /// <summary>0 = clear - 60 %. Even 0 leaves a subtle edge vignette so you always see you are locked.</summary>
    public int DimPercent { get; set; } = 0;
    public bool Sound { get; set; } = true;
    public bool ReduceFlashing { get; set; }
    public bool ShowTryCount { get; set; } = true;

    public int AutoLockIdleMinutes { get; set; }
    public int AutoUnlockMinutes { get; set; }
    public bool LetPointerMove { get; set; }

    public long TotalLocks { get; set; }
    public long TotalIntrusions { get; set; }
    public List<Intrusion> LastIntrusions { get; set; } = new();

    public int WebPort { get; set; } = 7788;

    /// <summary>Away greeting under the hologram - shown while the PC waits (all emoji welcome).</summary>
    public string AwayNote { get; set; } = "";
    /// <summary>Sign the key with Windows Hello / a security key (PIN or fingerprint) instead of this PC.</summary>
    public bool UseWindowsHello { get; set; }
    /// <summary>One-time: the setup (PIN + shortcut) has been completed.</summary>
    public bool SetupDone { get; set; }

    // ---- PIN ----
    public bool HasPin => PinHash != null;

    /// <summary>
    /// Returns true for anything shorter than 4 characters, a few common sequences, or a PIN of one
    /// repeated character. It only warns: ChangePin still lets the user keep a weak PIN.
    /// </summary>
    public static bool PinIsWeak(string pin) => pin.Length < 4
        || pin is "1234" or "4321" or "0000" or "1111" or "2222" or "9999" or "123456" || Repeats(pin);

    private static bool Repeats(string pin) => pin.Length >= 4 && pin.Distinct().Count() == 1;

    public void SetPin(string pin) => PinHash = Hash(pin);
    /// <summary>
    /// Eq is false when no PIN hash is stored, so with no PIN set every entry is rejected, the
    /// empty string included.
    /// </summary>
    public bool CheckPin(string pin) => Eq(PinHash, Hash(pin));

    /// <summary>The emergency recovery code - show it once at setup, never store it in the clear.</summary>
    public string NewRecoveryCode()
    {
        // 12 random hex digits, generated upper-case. CheckRecovery upper-cases what is typed and
        // drops dashes and spaces, so a code typed in lower case or in groups still matches.
        var code = RandomNumberGenerator.GetHexString(12);
        RecoveryHash = Hash(code);
        return code;
    }
    /// <summary>
    /// Dashes and spaces are stripped and the text upper-cased before hashing, so "ab12-cd34 ..."
    /// hashes the same as the code that was shown.
    /// </summary>
    public bool CheckRecovery(string code) => Eq(RecoveryHash, Hash(code.Replace("-", "").Replace(" ", "").ToUpperInvariant()));

    /// <summary>Every registered USB key that matches the fingerprint.</summary>
    public List<string> KeyOffsets(string fingerprint)
    {
        var hits = new List<string>();
        foreach (var key in UsbKeys)
        {
            // Every key that matches is collected rather than stopping at the first, so an empty
            // list means no registered key matched.
            if (UsbKey.Find(key, fingerprint, this) is { } k) hits.Add(k);
        }
        return hits;
    }

    public bool HotkeyValid => Shortcut.Valid;

    /// <summary>True only if the user actually completed the setup (PIN + valid shortcut).</summary>
    public bool Ready => HasPin && SetupDone && HotkeyValid;

    // ---- persistence ----
    public static string Path
    {
        get
        {
            // Reading Path also creates the folder, so Save can write the temp file on first run
            // without checking for it.
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EldeRa");
            Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "settings.json");
        }
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static Settings Load()
    {
        try
        {
            if (File.Exists(Path))
            {
                var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path), Json) ?? new();
                var defaults = Shortcut.Default();
                // A shortcut that fails Valid would leave the user with no way to lock or unlock
                // by keyboard, so it is replaced on load.
                if (!s.Shortcut.Valid) s.Shortcut = defaults;   // missing/broken value -> safe default
                // A restored backup without the PIN must never unlock the PC.
                if (s.PinHash == null) s.AutoUnlockMinutes = 0;
                return s;
            }
        }
        catch { /* corrupt file -> safe defaults */
        }
        // Reached both when the file is missing and when parsing throws, so an unreadable file
        // loads as first-run settings with no PIN and SetupDone false.
        return new Settings();
    }

    public void Save()
    {
        // Write to a sibling temp file, then move it over the real one with overwrite, so a crash
        // mid-write leaves the old file in place.
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, Path, true); // never leave a half-written settings file
    }

    public void AddIntrusion(string kind)
    {
        TotalIntrusions++;
        LastIntrusions.Insert(0, new Intrusion { Kind = kind });
        // Newest entries go in at index 0, so trimming from index 50 drops the oldest and keeps at
        // most 50. TotalIntrusions keeps counting past that.
        if (LastIntrusions.Count > 50) LastIntrusions.RemoveRange(50, LastIntrusions.Count - 50);
    }

    /// <summary>
    /// Salt and input are joined with "|" before hashing, so the same PIN gives a different hash on
    /// each install. Changing Salt invalidates the stored PIN and recovery hashes.
    /// </summary>
    private string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((Salt ?? "") + "|" + s)));

    /// <summary>
    /// Both sides are upper-case hex of equal length, so ASCII bytes compare exactly. The
    /// fixed-time compare does not return early on the first differing byte.
    /// </summary>
    private static bool Eq(string? a, string? b) => a != null && b != null
        && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));
}
