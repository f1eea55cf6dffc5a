using System.Security.Cryptography;
using System.Text;

namespace CyroLin.Services;

/// <summary>
/// At-rest encryption of the settings file: AES-256-GCM under a random per-install key kept in
/// <c>cyrolin.key</c> beside the file. Where the platform offers it (DPAPI on Windows), the key file
/// holds the key wrapped by <see cref="ProtectKey"/>.
/// </summary>
public static class StorageEncryption
{
    private static readonly byte[] Magic = "CLE1"u8.ToArray();
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string KeyFileName = "cyrolin.key";

    public static Func<byte[], byte[]>? ProtectKey { get; set; }
    public static Func<byte[], byte[]>? UnprotectKey { get; set; }

    private static readonly object KeyLock = new();

    public static string? ReadEncrypted(string path) => ReadEncrypted(path, out _);

    /// <summary>
    /// Returns the decrypted text, or null when the file is missing, empty or cannot be decrypted.
    /// A file that holds plain JSON is returned as is, with <paramref name="plaintextFallback"/> set,
    /// so the caller can write it back encrypted.
    /// </summary>
    public static string? ReadEncrypted(string path, out bool plaintextFallback)
    {
        plaintextFallback = false;
        try
        {
            if (!File.Exists(path)) return null;
            var data = File.ReadAllBytes(path);
            if (data.Length == 0) return null;

            if (!data.AsSpan().StartsWith(Magic))
            {
                var text = Encoding.UTF8.GetString(data).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
                if (!text.StartsWith('{')) return null;
                plaintextFallback = true;
                return text;
            }

            if (data.Length < Magic.Length + NonceSize + TagSize) return null;
            var key = LoadKey(Path.GetDirectoryName(path)!, create: false);
            if (key is null) return null;

            var nonce = data.AsSpan(Magic.Length, NonceSize);
            var tag = data.AsSpan(Magic.Length + NonceSize, TagSize);
            var cipher = data.AsSpan(Magic.Length + NonceSize + TagSize);
            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Encrypts and writes through a temporary file, so a crash never leaves half a file.</summary>
    public static void WriteEncrypted(string path, string json)
    {
        var key = LoadKey(Path.GetDirectoryName(path)!, create: true)!;
        var plain = Encoding.UTF8.GetBytes(json);
        var output = new byte[Magic.Length + NonceSize + TagSize + plain.Length];
        Magic.CopyTo(output, 0);
        var nonce = output.AsSpan(Magic.Length, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(nonce, plain, output.AsSpan(Magic.Length + NonceSize + TagSize), output.AsSpan(Magic.Length + NonceSize, TagSize));

        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, output);
        File.Move(tmp, path, overwrite: true);
    }

    private static byte[]? LoadKey(string directory, bool create)
    {
        var keyPath = Path.Combine(directory, KeyFileName);
        lock (KeyLock)
        {
            if (File.Exists(keyPath))
            {
                var stored = File.ReadAllBytes(keyPath);
                var key = UnprotectKey is null ? stored : UnprotectKey(stored);
                return key.Length == 32 ? key : null;
            }
            if (!create) return null;

            var fresh = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(keyPath, ProtectKey is null ? fresh : ProtectKey(fresh));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return fresh;
        }
    }
}
