namespace CyroLin.Models;

/// <summary>
/// Settings and state that the app reads and writes as one unit; LocalStorageRepository copies it
/// to and from <see cref="CyroLinStorage"/>.
/// </summary>
public class AppState
{
    /// <summary>
    /// Values missing from storage keep these defaults. Notifications, tray minimising, split
    /// tunnel, direct rules and DNS-leak protection start on.
    /// </summary>
    public string? LastServerId { get; set; }
    public string? AccessKey { get; set; }
    public string MasterUrl { get; set; } = "";
    public int DirectoryVersion { get; set; }
    public List<string> BootstrapOobUrls { get; set; } = new();
    public List<string> DirectoryBridges { get; set; } = new();
    public string PartnerBootBlob { get; set; } = "";
    public DateTime LastSubscriptionSyncUtc { get; set; }
    public bool IsAutoConnect { get; set; }
    public bool ShowNotifications { get; set; } = true;
    public bool MinimizeToTrayOnClose { get; set; } = true;
    public bool MinimizeOnConnect { get; set; }
    /// <summary>
    /// Empty Language and Theme mean following the system culture and theme variant.
    /// </summary>
    public string Language { get; set; } = "";
    public string Theme { get; set; } = "";
    public bool SplitTunnelEnabled { get; set; } = true;
    public bool RussianDirectEnabled { get; set; } = true;
    public bool DirectDnsEnabled { get; set; } = true;
    public bool KillSwitchEnabled { get; set; }
    public bool DnsLeakProtectionEnabled { get; set; } = true;
    public long DailyTrafficLimitBytes { get; set; }
    public long MonthlyTrafficLimitBytes { get; set; }
    public long TotalTrafficUsedBytes { get; set; }
    public long DailyTrafficUsedBytes { get; set; }
    public DateTime DailyTrafficResetDate { get; set; }
    public long MonthlyTrafficUsedBytes { get; set; }
    public int MonthlyTrafficResetMonth { get; set; }
}
