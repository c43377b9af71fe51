using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EldeRa;

/// <summary>Everything remembered between runs. One JSON file, easy to inspect.</summary>
public sealed partial class Settings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public int Version { get; set; } = 1;
    public bool SetupDone { get; set; }
    public Shortcut Shortcut { get; set; } = new();
    public string PinHash { get; set; } = "";
    public string PinSalt { get; set; } = "";
    public List<UsbKeyInfo> UsbKeys { get; set; } = new();
    public string Message { get; set; } = "Na na naaa";
    public string Emoji { get; set; } = "🙅";
    public string AwayNote { get; set; } = "";
    public string Theme { get; set; } = "ember";
    public string Corner { get; set; } = "bottomRight"; // topLeft/topRight/bottomLeft/bottomRight
    public double BadgeScale { get; set; } = 1.0;
    public int DimPercent { get; set; }   // how dark the veil is
    public bool ReduceFlashing { get; set; }
    public bool Sound { get; set; } = true;
    public bool ShowTryCount { get; set; } = true;
    public bool StrictUnlock { get; set; }
    public bool LetPointerMove { get; set; }
    public bool LockWhenKeyPulled { get; set; } = true;
    public bool UnlockWithKey { get; set; } = true;
    public int AutoLockIdleMinutes { get; set; }   // 0 = off
    public int AutoUnlockMinutes { get; set; }     // 0 = off
    public bool LockOnStart { get; set; }
    public bool StartWithWindows { get; set; } = true;
    public List<Intrusion> LastIntrusions { get; set; } = new();
    public int TotalLocks { get; set; }
    public int TotalIntrusions { get; set; }

    // ----- where it lives -----
    // ELDERA_DATA redirects the whole thing (self-test builds use it) so a
    // test run can never touch another install's settings or registry.
    public static string Dir =>
        Environment.GetEnvironmentVariable("ELDERA_DATA") is { Length: > 0 } dir
            ? dir
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EldeRa");

    private static string FilePath => System.IO.Path.Combine(Dir, "settings.json");

    public static Settings Load()
    {
        try
        {
            // A null result (file containing just null) falls back to defaults.
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) ?? new Settings();
                // A shortcut that fails Valid would leave no way to lock or unlock by keyboard.
                if (!s.Shortcut.Valid) s.Shortcut = Shortcut.Default();
                // A restored backup without the PIN must never unlock the PC.
                if (!s.HasPin) s.AutoUnlockMinutes = 0;
                return s;
            }
        }
        catch
        {
            // An unreadable file is kept as .broken before defaults replace it on the next save; a
            // copy failure is ignored.
            try { File.Copy(FilePath, FilePath + ".broken", true); } catch { }
        }
        return new Settings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        var tmp = FilePath + ".tmp";
        // Written to a temp file then moved over the original, so a crash mid-write never leaves a
        // half-written settings.json.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, FilePath, true);
    }

    // ----- the PIN: salted, 200k-round PBKDF2, compared in constant time -----
    public bool HasPin => PinHash.Length > 0;

    public void SetPin(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        PinSalt = Convert.ToBase64String(salt);
        PinHash = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
            pin, salt, 200_000, HashAlgorithmName.SHA256, 32));
    }

    public bool CheckPin(string pin)
    {
        // Empty input or no stored PIN always fails, so an unset PIN never unlocks.
        if (!HasPin || pin.Length == 0) return false;
        var salt = Convert.FromBase64String(PinSalt);
        var hash = Convert.FromBase64String(PinHash);
        // Iterations, hash and length must stay equal to SetPin, or every stored PIN stops
        // matching.
        var test = Rfc2898DeriveBytes.Pbkdf2(pin, salt, 200_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(test, hash);
    }

    public static bool PinLooksOk(string pin) =>
        pin.Length is >= 4 and <= 10 && IsDigits(pin);

    /// <summary>True for all-same or sequential PINs, which are easy to guess.</summary>
    public static bool PinIsWeak(string pin)
    {
        bool same = true, up = true, down = true;
        for (int i = 1; i < pin.Length; i++)
        {
            same &= pin[i] == pin[0];
            // Comparisons work on char codes, so 1234 counts as rising; 9012 does not, since 0 is
            // not 9+1.
            up &= pin[i] == pin[i - 1] + 1;
            down &= pin[i] == pin[i - 1] - 1;
        }
        // Strings of length 0 or 1 count as weak, since all three flags stay true.
        return same || up || down;
    }

    private static bool IsDigits(string s) { foreach (var c in s) if (c < '0' || c > '9') return false; return true; }
}
