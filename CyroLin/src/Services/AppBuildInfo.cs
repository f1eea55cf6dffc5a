namespace CyroLin.Services;

/// <summary>Facts about this build of the app.</summary>
public static class AppBuildInfo
{
    /// <summary>Store builds hide the messenger trial and outside payment links; desktop builds are not store builds.</summary>
    public static bool IsStoreBuild { get; } = false;
}
