/*
 * Sorts a pasted access string into one of three accepted forms and reports validity, a variant
 * tag and an error message. Whitespace is stripped first, then the checks run in order: an
 * absolute https URL, a vnkey2: or vnkey: subscription key that SubscriptionKeyEncryption must
 * decrypt to non-empty text, and finally a prefix-data-checksum key. For that last form, the data
 * must decode from base64url to exactly 20 bytes. Its checksum must also equal six lowercase hex
 * digits of a salted SHA-256.
 */
using System;
using System.Text;

namespace CyroLin.Services;

/// <summary>
/// Validates access keys.
/// Format: SL1-&lt;base64url(payload)&gt;-&lt;checksum&gt;
/// Prefix SLT = trial | SL1 = full (same payload).
/// Also accepts plain https:// subscription URLs and vnkey:/vnkey2: subscription keys.
/// </summary>
public static class AccessKeyValidator
{
    public const string PrefixFull = "SL1";
    public const string PrefixTrial = "SLT";
    public const string PrefixVnKey = "vnkey:";
    public const string PrefixVnKey2 = "vnkey2:";

    private static readonly byte[] ValidationSalt = "REPLACE_WITH_VALIDATION_SALT"u8.ToArray();

    public static (bool Valid, string? Variant, string? Error) Validate(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return (false, null, "Ключ не может быть пустым.");

        // Whitespace is removed before every check, so a key split across lines when pasted still
        // matches.
        key = NormalizeKey(key);
        if (key.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(key, UriKind.Absolute, out var uri) || uri.Scheme != "https")
                return (false, null, "Неверный URL подписки.");
            return (true, "url", null);
        }

        // Text before a vnkey prefix is dropped, so a key embedded in a longer string still
        // reaches the decrypt check.
        key = ExtractVnKeyFromUrl(key);
        if (key.StartsWith(PrefixVnKey2, StringComparison.Ordinal) ||
            key.StartsWith(PrefixVnKey, StringComparison.Ordinal))
        {
            if (!SubscriptionKeyEncryption.IsConfigured)
            {
                return (false, null,
                    "VNKEY_SECRET не задан в сборке приложения. Пересоберите клиент с параметром -p:VnkeySecret=YOUR_SECRET.");
            }

            try
            {
                // Only a non-empty result matters here; the decrypted URL itself is discarded.
                var url = SubscriptionKeyEncryption.Decrypt(key);
                if (string.IsNullOrEmpty(url))
                    return (false, null, "Неверный ключ подписки.");
                return (true, "vnkey", null);
            }
            catch (Exception ex)
            {
                return (false, null, $"Неверный ключ подписки. {ex.Message}");
            }
        }

        // The prefix ends at the first dash and the checksum starts after the last one, so
        // base64url dashes stay in the data: "SL1-ab-cd-123abc" gives data "ab-cd".
        var dashFirst = key.IndexOf('-');
        var dashLast = key.LastIndexOf('-');
        if (dashFirst < 0 || dashLast < 0 || dashFirst == dashLast)
            return (false, null, "Неверный формат ключа.");

        var prefix = key[..dashFirst];
        var data = key[(dashFirst + 1)..dashLast];
        var checksum = key[(dashLast + 1)..];

        if (prefix != PrefixFull && prefix != PrefixTrial)
            return (false, null, "Неизвестный префикс ключа.");

        try
        {
            // Twenty bytes encode to 27 unpadded characters; 27 % 4 = 3, so one '=' is appended
            // before mapping '-' and '_' back to '+' and '/'.
            var blob = Convert.FromBase64String(
                (data + new string('=', (4 - data.Length % 4) % 4)).Replace('-', '+').Replace('_', '/'));
            if (blob.Length != 20)
                return (false, null, "Неверная длина данных ключа.");
        }
        catch
        {
            return (false, null, "Некорректные данные ключа.");
        }

        // The checksum covers the data text as typed, not the decoded bytes.
        var expected = ComputeChecksum(prefix, data);
        // Ordinal comparison means an uppercase checksum fails.
        if (!string.Equals(checksum, expected, StringComparison.Ordinal))
            return (false, null, "Контрольная сумма не совпадает.");

        var variant = prefix == PrefixTrial ? "trial" : "full";
        return (true, variant, null);
    }

    public static bool IsValidKey(string? key) => Validate(key).Valid;

    /// <summary>
    /// Hashes the UTF-8 bytes of prefix plus data with the salt appended, keeping the first six hex
    /// digits (24 bits).
    /// </summary>
    private static string ComputeChecksum(string prefix, string data)
    {
        var raw = Encoding.UTF8.GetBytes(prefix + data);
        var combined = new byte[raw.Length + ValidationSalt.Length];
        Buffer.BlockCopy(raw, 0, combined, 0, raw.Length);
        Buffer.BlockCopy(ValidationSalt, 0, combined, raw.Length, ValidationSalt.Length);
        var hash = System.Security.Cryptography.SHA256.HashData(combined);
        return Convert.ToHexString(hash)[..6].ToLowerInvariant();
    }

    /// <summary>
    /// Gives callers the same whitespace-stripped form that Validate checks.
    /// </summary>
    public static string Normalize(string input) => NormalizeKey(input);

    /// <summary>
    /// Removes whitespace and newlines from the pasted input,
    /// without altering the payload itself.
    /// </summary>
    private static string NormalizeKey(string input)
    {
        var sb = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            if (char.IsWhiteSpace(c)) continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// If the input contains a vnkey2: or vnkey: prefix after other text,
    /// extract just the portion starting at that prefix.
    /// </summary>
    private static string ExtractVnKeyFromUrl(string input)
    {
        // A prefix found at index zero returns the input unchanged; when both prefixes appear,
        // vnkey2: wins regardless of position.
        var idx2 = input.IndexOf(PrefixVnKey2, StringComparison.Ordinal);
        if (idx2 > 0)
            return input[idx2..];
        var idx = input.IndexOf(PrefixVnKey, StringComparison.Ordinal);
        if (idx > 0)
            return input[idx..];
        return input;
    }

}
