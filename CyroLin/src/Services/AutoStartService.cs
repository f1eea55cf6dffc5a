namespace CyroLin.Services;

public interface IAutoStartService
{
    bool IsAutoStartEnabled();
    void SetAutoStart(bool enabled);
}

/// <summary>
/// Start with the system: an XDG autostart entry on Linux, the HKCU Run value on Windows; both start
/// the program with <c>--autostart</c>.
/// </summary>
public sealed class AutoStartService : IAutoStartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "CyroLin";

    /// <summary>
    /// The path is quoted so a path containing spaces stays one argument.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\" --autostart";

    /// <summary>
    /// Uses XDG_CONFIG_HOME when it is set and non-empty, otherwise ~/.config.
    /// </summary>
    public static string DesktopEntryPath => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
            ? config
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
        "autostart", "cyrolin.desktop");

    public bool IsAutoStartEnabled()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as enabled.
            return key?.GetValue(ValueName) is string;
        }
        return File.Exists(DesktopEntryPath);
    }

    public void SetAutoStart(bool enabled)
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled) key.SetValue(ValueName, Command);
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        if (!enabled)
        {
            File.Delete(DesktopEntryPath);
            return;
        }
        // The autostart directory may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopEntryPath)!);
        // Overwritten on every enable, so the entry follows the current process path.
        File.WriteAllText(DesktopEntryPath,
            "[Desktop Entry]\nType=Application\nName=CyroLin\nExec=" + Command + "\nX-GNOME-Autostart-enabled=true\n");
    }
}
