using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace CyroLin.Services;

/// <summary>
/// vnkey:/vnkey2: subscription keys: the subscription URL sealed with AES-256-GCM under a key
/// derived from the build-time secret (<c>-p:VnkeySecret=...</c>, kept as assembly metadata).
/// Without the secret <see cref="IsConfigured"/> is false and such keys cannot be opened.
/// </summary>
public static class SubscriptionKeyEncryption
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly string? Secret = typeof(SubscriptionKeyEncryption).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "VnkeySecret")?.Value;

    public static bool IsConfigured => !string.IsNullOrEmpty(Secret);

    public static bool IsVnkey(string? key) =>
        key is not null && (key.StartsWith(AccessKeyValidator.PrefixVnKey2, StringComparison.Ordinal) ||
                            key.StartsWith(AccessKeyValidator.PrefixVnKey, StringComparison.Ordinal));

    /// <summary>Returns the subscription URL sealed in the key; throws when it cannot be opened.</summary>
    public static string Decrypt(string key)
    {
        if (!IsConfigured) throw new InvalidOperationException("VNKEY_SECRET is not configured.");
        var body = key.StartsWith(AccessKeyValidator.PrefixVnKey2, StringComparison.Ordinal)
            ? key[AccessKeyValidator.PrefixVnKey2.Length..]
            : key[AccessKeyValidator.PrefixVnKey.Length..];
        var blob = Convert.FromBase64String(
            (body + new string('=', (4 - body.Length % 4) % 4)).Replace('-', '+').Replace('_', '/'));
        if (blob.Length < NonceSize + TagSize) throw new FormatException("Key is too short.");

        var plain = new byte[blob.Length - NonceSize - TagSize];
        using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(Secret!)), TagSize);
        aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
