using System.Collections.ObjectModel;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.ComponentModel;
using CyroLin.Models;

namespace CyroLin.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Waits at most NetworkProbeWait for the probe. On a timeout or a probe error the last known
    /// status is used; only the caller's cancellation escapes.
    /// </summary>
    private async Task<NetworkStatus> ResolveNetworkStateAsync(
        Task<NetworkStatus> probe, CancellationToken ct)
    {
        try
        {
            if (!probe.IsCompleted)
            {
                using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                await Task.WhenAny(probe,
                    Task.Delay(NetworkProbeWait, waitCts.Token));
                // Stops the delay timer once the probe has won.
                waitCts.Cancel();
            }
            // Result is read only on success; a faulted or cancelled probe would rethrow.
            if (probe.IsCompletedSuccessfully)
            {
                DebugLog($"[Connect] Статус сети для выбора моста: {probe.Result}");
                return probe.Result;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch { /* пробник вышел с ошибкой — берём последний известный статус */ }
        var last = _networkStatusService.Current;
        DebugLog($"[Connect] Пробник сети не успел ответить — беру последний известный статус: {last}");
        return last;
    }
    private static List<ServerConnectionInfo> OrderCandidates(
        List<ServerConnectionInfo> batch,
        LastGoodNodeEntry? lastGood,
        IReadOnlyCollection<string> recentlyFailed)
    {
        // Fewer than two candidates leave nothing to order.
        if (batch.Count < 2)
        {
            return batch;
        }
        // The last good host is preferred only if it succeeded within the last 7 days.
        string? preferHost = lastGood != null && (DateTime.UtcNow - lastGood.SucceededAt).TotalDays <= 7.0
            ? lastGood.Host
            : null;
        if (preferHost == null && recentlyFailed.Count == 0)
        {
            return batch;
        }
        // Failed hosts sink first, then the preferred host rises within each group; the stable
        // sort keeps master order otherwise. [A, B, C] with B failed and C preferred gives [C, A,
        // B].
        return batch
            .OrderBy(c => recentlyFailed.Contains(c.Host) ? 1 : 0)
            .ThenByDescending(c => c.Host == preferHost)
            .ToList();
    }
    /// <summary>
    /// A failed save is only logged, so caching never breaks a connect.
    /// </summary>
    private async Task CacheConnectionInfoAsync(ServerConnectionInfo info, string serverId)
    {
        try
        {
            var cachedEntry = new CachedConnectionEntry
            {
                ServerId = serverId,
                CachedAt = DateTime.UtcNow,
                Region = info.Region,
                Host = info.Host,
                Port = info.Port,
                PublicKey = info.PublicKey ?? "",
                PSK = info.PSK ?? "",
                CoverDomain = info.CoverDomain,
                PortHoppingEnabled = info.PortHoppingEnabled,
                PortHopInterval = info.PortHopInterval,
                WsPort = info.WsPort,
                WsPath = info.WsPath,
                CdnHost = info.CdnHost,
                RealityPublicKey = info.RealityPublicKey,
                RealityShortId = info.RealityShortId,
                RealitySni = info.RealitySni,
                VlessUuid = info.VlessUuid,
                VlessPort = info.VlessPort,
                VlessPortAlt = info.VlessPortAlt,
                WsTlsHost = info.WsTlsHost,
                WsTlsPort = info.WsTlsPort,
                WsTlsPath = info.WsTlsPath,
                BridgeHost = info.BridgeHost,
                BridgePort = info.BridgePort
            };
            await _storage.SaveCachedConnectionAsync(cachedEntry);
        }
        catch (Exception ex)
        {
            DebugLog("[Cache] Failed to save connection info: " + ex.Message);
        }
    }
    private static ServerConnectionInfo CachedEntryToConnectionInfo(CachedConnectionEntry cached)
    {
        return new ServerConnectionInfo
        {
            Host = cached.Host,
            Port = cached.Port,
            Region = cached.Region,
            PublicKey = cached.PublicKey,
            PSK = cached.PSK,
            CoverDomain = cached.CoverDomain,
            PortHoppingEnabled = cached.PortHoppingEnabled,
            PortHopInterval = cached.PortHopInterval,
            WsPort = cached.WsPort,
            WsPath = cached.WsPath,
            CdnHost = cached.CdnHost,
            RealityPublicKey = cached.RealityPublicKey,
            RealityShortId = cached.RealityShortId,
            RealitySni = cached.RealitySni,
            VlessUuid = cached.VlessUuid,
            VlessPort = cached.VlessPort > 0 ? cached.VlessPort : 443,
            VlessPortAlt = cached.VlessPortAlt,
            WsTlsHost = cached.WsTlsHost,
            WsTlsPort = cached.WsTlsPort,
            WsTlsPath = cached.WsTlsPath,
            BridgeHost = cached.BridgeHost,
            BridgePort = cached.BridgePort
        };
    }
    /// <summary>
    /// Any HTTP, socket or IO error, and any TaskCanceledException such as an HttpClient timeout,
    /// counts as the master being unreachable.
    /// </summary>
    private static bool IsMasterUnreachable(Exception ex)
    {
        if (ex is HttpRequestException)
        {
            return true;
        }
        if (ex is TaskCanceledException)
        {
            return true;
        }
        if (ex is SocketException)
        {
            return true;
        }
        if (ex is IOException)
        {
            return true;
        }
        // Other cancellations count only if their message mentions a cancel.
        if (ex is OperationCanceledException canceled && canceled.Message.Contains("cancel", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Fills fixed servers, licence, referral and traffic texts for the demo build; DebugHooks
    /// decide between the connected look and the start tab.
    /// </summary>
    private void ApplyDemoState()
    {
        var servers = new ObservableCollection<ServerInfo>
        {
            new ServerInfo
            {
                Id = "nl",
                Name = "Нидерланды",
                Country = "Нидерланды",
                CountryCode = "nl",
                Ping = 38
            },
            new ServerInfo
            {
                Id = "de",
                Name = "Германия",
                Country = "Германия",
                CountryCode = "de",
                Ping = 44
            },
            new ServerInfo
            {
                Id = "pl",
                Name = "Польша",
                Country = "Польша",
                CountryCode = "pl",
                Ping = 47
            },
            new ServerInfo
            {
                Id = "fi",
                Name = "Финляндия",
                Country = "Финляндия",
                CountryCode = "fi",
                Ping = 152
            },
            new ServerInfo
            {
                Id = "se",
                Name = "Швеция",
                Country = "Швеция",
                CountryCode = "se",
                Ping = 61
            },
            new ServerInfo
            {
                Id = "tr",
                Name = "Турция",
                Country = "Турция",
                CountryCode = "tr",
                Ping = 283
            }
        };
        Servers = servers;
        FilteredServers = new ObservableCollection<ServerInfo>(servers);
        ServersLoaded = true;
        IsLicenseActivated = true;
        IsStartupInitializationComplete = true;
        NetworkStatus = NetworkStatus.Online;
        var first = servers[0];
        SelectedServer = first;
        CurrentServerName = first.Name;
        CurrentServerFlag = first.CountryCode;
        CurrentPing = _loc["Home_Quality_Excellent"];
        _startWithSystem = true;
        _connectOnStart = true;
        _killSwitchEnabled = false;
        LicenseStatusText = _loc["License_Active"];
        LicenseTypeText = _loc["License_TypePermanent"];
        LicenseRemainingText = string.Format(_loc["License_DaysLeft"], 23);
        // 23 of 30 days, about 0.77, the same share the bar uses for a real subscription.
        LicenseRemainingFraction = 23 / 30.0;
        LicenseExpiresText = string.Format(_loc["License_Until"], "22.11.2026");
        LicenseDevicesText = string.Format(_loc["License_DevicesFormat"], 1, 3);
        SubscriptionStatusText = string.Format(_loc["Sub_DaysFormat"], 23);
        ShowReferral = true;
        ReferralLink = "https://t.me/demo_bot?start=ref_demo";
        ReferralHelpText = string.Format(_loc["Referral_Help"], 7, 3);
        DailyTrafficText = string.Format(_loc["Traffic_DailyUsed"], "845 МБ");
        MonthlyTrafficText = string.Format(_loc["Traffic_MonthlyUsed"], "12,4 ГБ");
        TotalTrafficText = string.Format(_loc["Traffic_TotalUsed"], "48,1 ГБ");
        CurrentVersionText = string.Format(_loc["Update_CurrentVersion"], _updateService.CurrentVersion.ToString(3));
        if (DebugHooks.Connected)
        {
            ConnectionStatus = ConnectionStatus.Connected;
            IsProtected = true;
            StatusText = _loc["Home_StatusConnected"];
            ConnectButtonText = _loc["Home_DisconnectVpn"];
            TrayConnectionText = _loc["Tray_Disconnect"];
            ConnectionTime = "00:12:38";
            DownloadSpeed = "2,4 МБ/с";
            UploadSpeed = "310 КБ/с";
            SessionTrafficText = string.Format(_loc["Traffic_SessionUsed"], "184 МБ");
        }
        else
        {
            StatusText = _loc["Home_StatusDisconnected"];
            ConnectButtonText = _loc["Home_ConnectVpn"];
            SessionTrafficText = string.Empty;
        }
        int? startTab = DebugHooks.StartTab;
        if (startTab.HasValue)
        {
            SelectedTabIndex = startTab.Value;
        }
    }

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private bool _isStartupInitializationComplete;

    /// <summary>
    /// Two derived banners read this flag, so both are re-announced with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFullyProtected))]
    [NotifyPropertyChangedFor(nameof(ShowLatestVersion))]
    private bool _isProtected;

    /// <summary>
    /// The full-protection and warning banners both depend on this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFullyProtected))]
    [NotifyPropertyChangedFor(nameof(ShowConnectivityWarning))]
    private bool _hasConnectivityWarning;

    [ObservableProperty]
    private bool _showServerSwitchConfirm;

    [ObservableProperty]
    private bool _serversLoaded;

    [ObservableProperty]
    private bool _isLicenseActivated;
}
