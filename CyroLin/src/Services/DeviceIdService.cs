using System.Security.Cryptography;
using System.Text;

namespace CyroLin.Services;

/// <summary>
/// A stable, anonymous id of this device: a hash of the OS machine id (or the machine name where
/// there is none) and the user name, so the master can count devices without learning either.
/// </summary>
public static class DeviceIdService
{
    private static readonly Lazy<string> Id = new(() =>
    {
        string machine = Environment.MachineName;
        try
        {
            if (File.Exists("/etc/machine-id")) machine = File.ReadAllText("/etc/machine-id").Trim();
        }
        catch
        {
        }
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"cyrolin|{machine}|{Environment.UserName}"));
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    });

    public static string GetDeviceId() => Id.Value;
}
