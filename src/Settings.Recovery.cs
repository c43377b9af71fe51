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
    public string PublicKey { get; set; } = "";
    public uint VolumeSerial { get; set; }
}

/// <summary>
/// All settings. Everything that authorises something is stored as a salted SHA-256 hash, never in the clear.
/// Saved as plain JSON in the user's AppData folder - no admin rights needed, per-user.
/// </summary>
public partial class Settings
{
    public int Schema { get; set; } = 1;

    public string? Salt { get; set; } = Guid.NewGuid().ToString("N");
    public string? RecoveryHash { get; set; }

    public int WebPort { get; set; } = 7788;
    /// <summary>Sign the key with Windows Hello / a security key (PIN or fingerprint) instead of this PC.</summary>
    public bool UseWindowsHello { get; set; }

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

    public bool HotkeyValid => Shortcut.Valid;

    /// <summary>True only if the user actually completed the setup (PIN + valid shortcut).</summary>
    public bool Ready => HasPin && SetupDone && HotkeyValid;

    // ---- persistence ----
    public static string Path
    {
        get
        {
            // Reading Path also creates the folder. It is the same file that Load and Save use.
            Directory.CreateDirectory(Dir);
            return FilePath;
        }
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
