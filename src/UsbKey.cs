using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace EldeRa;

/// <summary>
/// Uses an actual USB stick as a physical key.
/// ECDSA P-256 key pair; the stick carries the private key and the drive serial in a hidden folder,
/// the PC stores the public key. A stick is only accepted if its private key signs a fresh
/// challenge that the stored public key verifies, and its volume serial still matches.
/// </summary>
public static class UsbKey
{
    const string Folder = "EldeRa", FileName = "nana.key";

    public static IEnumerable<DriveInfo> RemovableDrives()
    {
        foreach (var d in DriveInfo.GetDrives())
        {
            bool ok;
            // DriveType and IsReady can throw for a drive pulled mid-scan, so such drives are
            // skipped.
            try { ok = d.DriveType == DriveType.Removable && d.IsReady; } catch { ok = false; }
            if (ok) yield return d;
        }
    }

    public static string Describe(DriveInfo d)
    {
        string label; try { label = d.VolumeLabel; } catch { label = ""; }
        // Decimal gigabytes, truncated: 16,008,000,000 bytes shows as 16 GB, and anything under 1
        // GB shows no size.
        long gb; try { gb = d.TotalSize / 1_000_000_000; } catch { gb = 0; }
        return $"{d.Name.TrimEnd('\\')} {(label.Length > 0 ? label : "USB stick")}" + (gb > 0 ? $" · {gb} GB" : "");
    }

    /// <summary>Burn a key onto a stick. Returns the key record to keep on the PC.</summary>
    public static UsbKeyInfo Create(DriveInfo drive, string name)
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        uint serial = Native.VolumeSerial(drive.RootDirectory.FullName);
        string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

        var dir = Path.Combine(drive.RootDirectory.FullName, Folder);
        Directory.CreateDirectory(dir).Attributes |= FileAttributes.Hidden;
        var file = Path.Combine(dir, FileName);
        // A previous key file is left read-only, so clear its attributes first or the overwrite
        // below throws.
        if (File.Exists(file)) File.SetAttributes(file, FileAttributes.Normal);
        var body = new KeyFile { Id = id, Priv = Convert.ToBase64String(ec.ExportPkcs8PrivateKey()), Serial = serial, Pc = Environment.MachineName };
        File.WriteAllText(file, JsonSerializer.Serialize(body));
        // Mark the key file read-only and hidden again once it is written.
        File.SetAttributes(file, FileAttributes.ReadOnly | FileAttributes.Hidden);
        File.WriteAllText(Path.Combine(dir, "README.txt"),
            "This stick is a EldeRa key: it unlocks the frozen PC it was made on.\r\n" +
            "Keep it like a house key. Lost it? Remove it in EldeRa > Settings > USB keys.\r\n" +
            "https://key-info.example\r\n");

        // Only the public half leaves this method; the private key exists solely on the stick.
        return new UsbKeyInfo { Id = id, Name = name, PublicKey = Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()), VolumeSerial = serial, Created = DateTime.Now };
    }

    /// <summary>Returns the trusted key of the first plugged-in stick that proves it holds it.</summary>
    public static UsbKeyInfo? FindTrusted(IReadOnlyList<UsbKeyInfo> trusted)
    {
        // With no trusted keys, no drive is touched at all.
        if (trusted.Count == 0) return null;
        foreach (var d in RemovableDrives())
        {
            var hit = Check(d, trusted);
            if (hit != null) return hit;
        }
        return null;
    }

    static UsbKeyInfo? Check(DriveInfo d, IReadOnlyList<UsbKeyInfo> trusted)
    {
        // Any I/O, JSON, Base64 or key-import failure falls through to the catch and counts as an
        // untrusted stick.
        try
        {
            var file = Path.Combine(d.RootDirectory.FullName, Folder, FileName);
            // Files over 4096 bytes are rejected before being read, which caps what gets parsed.
            if (!File.Exists(file) || new FileInfo(file).Length > 4096) return null;
            var body = JsonSerializer.Deserialize<KeyFile>(File.ReadAllText(file));
            if (body == null) return null;
            var key = trusted.FirstOrDefault(x => x.Id == body.Id);
            if (key == null) return null;
            // A stored serial of 0 skips the serial check; any other value must match the stick's
            // current volume serial.
            if (key.VolumeSerial != 0 && Native.VolumeSerial(d.RootDirectory.FullName) != key.VolumeSerial) return null;

            using var priv = ECDsa.Create();
            priv.ImportPkcs8PrivateKey(Convert.FromBase64String(body.Priv), out _);
            // A fresh random challenge per check means the result depends on the stick's key now,
            // not on any earlier signature.
            var challenge = RandomNumberGenerator.GetBytes(32);
            var signature = priv.SignData(challenge, HashAlgorithmName.SHA256);
            using var pub = ECDsa.Create();
            pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKey), out _);
            return pub.VerifyData(challenge, signature, HashAlgorithmName.SHA256) ? key : null;
        }
        catch { return null; }
    }

    sealed class KeyFile
    {
        public int V { get; set; } = 1;
        public string Id { get; set; } = "";
        public string Priv { get; set; } = "";
        public uint Serial { get; set; }
        public string Pc { get; set; } = "";
    }
}
