namespace CyroLin.Models;

/// <summary>The subscription behind the stored access key, as the master last reported it.</summary>
public class UserSubscription
{
    public string? AccessKey { get; set; }
    /// <summary>Null means no expiry date is known.</summary>
    public DateTime? ExpireDate { get; set; }
    public long UploadBytes { get; set; }
    public long DownloadBytes { get; set; }
    public long TotalTrafficBytes { get; set; }
    public long UsedTrafficBytes { get; set; }
    public long RemainingTrafficBytes { get; set; }
    public bool IsActive { get; set; }

    public bool IsExpired => ExpireDate is { } expires && expires <= DateTime.UtcNow;
}
