/*
 * A plain data model for everything the client keeps between runs. It holds the access key and
 * directory endpoints, user preferences, traffic limits and counters, and subscription figures. It
 * also holds the cached server list, saved connection details and recent node failures. It has no
 * logic, so property initialisers are its only defaults.
 */
using System;
using System.Collections.Generic;

namespace CyroLin.Models
{
    public class CyroLinStorage
    {
        public string? LastServerId { get; set; }
        public string? AccessKey { get; set; }
        public int DirectoryVersion { get; set; }

        public string MasterUrl { get; set; } = "https://panel.example";
        public List<string> BootstrapOobUrls { get; set; } = new();
        public List<string> DirectoryBridges { get; set; } = new();
        public string PartnerBootBlob { get; set; } = "";
        /// <summary>
        /// Holds DateTime.MinValue until a sync time is assigned.
        /// </summary>
        public DateTime LastSubscriptionSyncUtc { get; set; }

        public bool IsAutoConnect { get; set; }
        public bool MinimizeOnConnect { get; set; }
        public bool ShowNotifications { get; set; } = true;
        public string Language { get; set; } = "";
        public string Theme { get; set; } = "";
        public bool KillSwitchEnabled { get; set; }
        /// <summary>
        /// Split tunnelling, direct Russian routing and the DNS options all start enabled on a new
        /// instance.
        /// </summary>
        public bool SplitTunnelEnabled { get; set; } = true;
        public string BypassListJson { get; set; } = "";
        public string PartnerBypassJson { get; set; } = "";
        public bool RussianDirectEnabled { get; set; } = true;
        public bool DirectDnsEnabled { get; set; } = true;
        public bool DnsLeakProtectionEnabled { get; set; } = true;

        public bool MinimizeToTrayOnClose { get; set; } = true;

        /// <summary>
        /// Limits and usage counters all start at zero. What a zero limit means is left to the code
        /// that reads it.
        /// </summary>
        public long DailyTrafficLimitBytes { get; set; }
        public long MonthlyTrafficLimitBytes { get; set; }
        public long TotalTrafficUsedBytes { get; set; }
        public long DailyTrafficUsedBytes { get; set; }
        public long MonthlyTrafficUsedBytes { get; set; }
        /// <summary>
        /// Set to the current UTC date when the instance is created, so a new instance's daily
        /// period starts today.
        /// </summary>
        public DateTime DailyTrafficResetDate { get; set; } = DateTime.UtcNow.Date;
        /// <summary>
        /// Stores only the month number, 1 to 12, with no year.
        /// </summary>
        public int MonthlyTrafficResetMonth { get; set; } = DateTime.UtcNow.Month;

        public int AcceptedAgreementVersion { get; set; }

        public DateTime? ExpireDate { get; set; }
        public long UploadBytes { get; set; }
        public long DownloadBytes { get; set; }
        public long TotalTrafficBytes { get; set; }
        public long UsedTrafficBytes { get; set; }
        public long RemainingTrafficBytes { get; set; }
        public bool IsSubscriptionActive { get; set; }

        /// <summary>
        /// Starts as an empty list, while ServersCachedAt stays null until a cache time is set.
        /// </summary>
        public List<ServerInfo> Servers { get; set; } = new();
        public DateTime? ServersCachedAt { get; set; }

        public CachedConnectionEntry? LastConnectionEntry { get; set; }

        public LastGoodNodeEntry? LastGoodNode { get; set; }

        /// <summary>
        /// Entries are FailedNodeEntry records, whose TtlMinutes constant gives their lifetime.
        /// </summary>
        public List<FailedNodeEntry> RecentlyFailedNodes { get; set; } = new();
    }

    /// <summary>
    /// Connection parameters for one server, saved for reuse. Required strings start empty.
    /// Optional transport fields are nullable, so an unset value can be told apart from an empty
    /// one.
    /// </summary>
    public class CachedConnectionEntry
    {
        public string   ServerId            { get; set; } = "";
        public string   Host                { get; set; } = "";
        public string   PublicKey           { get; set; } = "";
        public string   PSK                 { get; set; } = "";
        /// <summary>
        /// Holds DateTime.MinValue until assigned.
        /// </summary>
        public DateTime CachedAt            { get; set; }
        public string?  Region              { get; set; }
        public int      Port                { get; set; }
        public string?  CoverDomain         { get; set; }
        public bool     PortHoppingEnabled  { get; set; }
        public int      PortHopInterval     { get; set; }
        public int?     WsPort              { get; set; }
        public string?  WsPath              { get; set; }
        public string?  CdnHost             { get; set; }
        public string?  RealityPublicKey    { get; set; }
        public string?  RealityShortId      { get; set; }
        public string?  RealitySni          { get; set; }
        public string?  VlessUuid           { get; set; }
        public int      VlessPort           { get; set; }
        public int      VlessPortAlt        { get; set; }
        public string?  WsTlsHost           { get; set; }
        public int      WsTlsPort           { get; set; }
        public string?  WsTlsPath           { get; set; }
        public string?  BridgeHost          { get; set; }
        public int      BridgePort          { get; set; }
    }
}
