namespace CyroLin.Views;

/// <summary>Platform facts for markup (<c>x:Static</c>) and code-behind.</summary>
public static class UiPlatform
{
    public static bool IsAndroid { get; } = OperatingSystem.IsAndroid();
    public static bool IsMobile { get; } = OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
    public static bool IsDesktop { get; } = !IsMobile;
}

/// <summary>
/// Edge-to-edge drawing under the phone's system bars. Desktop windows have no system bars, so
/// there is nothing to do there.
/// </summary>
public static class SystemBars
{
    public static void ApplyEdgeToEdge(Avalonia.Controls.Control view)
    {
    }
}
