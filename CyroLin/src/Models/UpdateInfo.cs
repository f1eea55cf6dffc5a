namespace CyroLin.Models;

/// <summary>The update manifest (latest.json) the master serves.</summary>
public class UpdateInfo
{
    public string LatestVersion { get; set; } = "";
    public bool ForceUpdate { get; set; }
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public enum UpdateCheckStatus
{
    NoUpdate,
    UpdateAvailable,
    /// <summary>The manifest could not be read.</summary>
    Unavailable,
}

public sealed record UpdateCheckResult(UpdateCheckStatus Status, UpdateInfo? Update = null, string? Error = null);
