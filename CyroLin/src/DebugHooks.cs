namespace CyroLin;

/// <summary>
/// Debug switches read from the environment: a data folder of one's own (CYROLIN_DATA_ROOT), the
/// screenshot demo (CYROLIN_DEMO, with CYROLIN_DEMO_CONNECTED) and the tab to open (CYROLIN_START_TAB).
/// </summary>
public static class DebugHooks
{
    /// <summary>Base folder for settings and logs instead of the user's local application data.</summary>
    public static string? DataRoot { get; set; }

    /// <summary>The app's own folder under <see cref="DataRoot"/> or the user's local application data.</summary>
    public static string AppFolder => Path.Combine(
        DataRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyroLin");
    public static bool IsDemo { get; set; }
    public static bool Connected { get; set; }
    public static int? StartTab { get; set; }

    public static void InitFromEnvironment()
    {
        var root = Environment.GetEnvironmentVariable("CYROLIN_DATA_ROOT");
        if (!string.IsNullOrWhiteSpace(root)) DataRoot = root;
        IsDemo = IsSet("CYROLIN_DEMO");
        Connected = IsSet("CYROLIN_DEMO_CONNECTED");
        StartTab = int.TryParse(Environment.GetEnvironmentVariable("CYROLIN_START_TAB"), out var tab) ? tab : null;
    }

    private static bool IsSet(string name) =>
        Environment.GetEnvironmentVariable(name) is "1" or "true" or "True";
}
