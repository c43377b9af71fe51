/*
 * Calls UsbKey's private static Check through reflection, against a temporary folder used as a
 * drive root. The folder holds EldeRa\nana.key, with an id and a PKCS#8 private key. The
 * assertions show that Check returns the trusted entry only when both its Id and its public key
 * match the stick's key.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using EldeRa;
using Xunit;

namespace EldeRa.Tests;

public sealed class UsbKeyTests : IDisposable
{
    // A folder stands in for the stick's root: no removable drive can be plugged in here.
    private readonly string root = Path.Combine(Path.GetTempPath(), "eldera-stick-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The folder exists only after the test has created it.
    /// </summary>
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    /// <summary>
    /// Check is non-public, so it is looked up and invoked by reflection; the result is null when
    /// no entry matches.
    /// </summary>
    private static UsbKeyInfo? Check(DriveInfo d, IReadOnlyList<UsbKeyInfo> trusted) => (UsbKeyInfo?)typeof(UsbKey)
        .GetMethod("Check", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [d, trusted]);

    [Fact]
    public void A_stick_opens_only_with_its_own_key_whatever_list_holds_the_keys()
    {
        // Two independent P-256 keys, so one can be paired with the right Id but the wrong public
        // key.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Directory.CreateDirectory(Path.Combine(root, "EldeRa"));
        File.WriteAllText(Path.Combine(root, "EldeRa", "nana.key"),
            JsonSerializer.Serialize(new { Id = "k1", Priv = Convert.ToBase64String(ec.ExportPkcs8PrivateKey()) }));
        var key = new UsbKeyInfo { Id = "k1", Name = "Blue", PublicKey = Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()) };
        var forged = new UsbKeyInfo { Id = "k1", PublicKey = Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()) };
        var stick = new DriveInfo(root);

        // Assert.Same shows Check returns the caller's own entry, whether the list is a List or an
        // array.
        Assert.Same(key, Check(stick, new List<UsbKeyInfo> { key }));
        Assert.Same(key, Check(stick, new[] { key }));
        // The right Id with another key's public half is refused.
        Assert.Null(Check(stick, new[] { forged }));
        // The right public key under a different Id is refused as well.
        Assert.Null(Check(stick, new[] { new UsbKeyInfo { Id = "k2", PublicKey = key.PublicKey } }));
    }
}
