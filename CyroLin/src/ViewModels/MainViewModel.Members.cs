/*
 * Holds the shared state of MainViewModel and the smaller flows that read and write it: settings
 * saves, server list merging and filtering, ping memory, subscription display, traffic accounting
 * and network status. Settings and traffic both use a load, change and save round trip on the
 * stored app state. Monitor and traffic callbacks post their UI changes to Dispatcher.UIThread
 * before touching bound properties. The derived Is and Show properties are computed from
 * observable fields, so their change notices are raised either by attributes or by explicit
 * OnPropertyChanged calls.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyroLin.Models;
using CyroLin.Services;
using CyroLin.Services.Xray;

namespace CyroLin.ViewModels;

/// <summary>
/// The members the other parts use and none of them declares: service fields, state, derived
/// properties for the views, host callbacks, and the connect flow.
/// </summary>
public partial class MainViewModel
{
    private readonly IAccountService _accountService;
    private readonly ISubscriptionService _subscriptionService;
    private readonly IPingService _pingService;
    private readonly INetworkStatusService _networkStatusService;
    private readonly IXrayService _xrayService;
    private readonly ITrafficMonitorService _trafficMonitor;
    private readonly IAutoStartService _autoStartService;
    private readonly ILocalizationService _loc;
    private readonly ILocalStorageRepository _storage;
    private readonly INotificationService _notificationService;
    private readonly ISubscriptionMonitorService _subscriptionMonitor;
    private readonly IUpdateService _updateService;
    private readonly IDiagnosticLogService _diagnosticLogService;
    private readonly System.Net.Http.IHttpClientFactory _httpClientFactory;
    private readonly MasterDirectoryResolver _directoryResolver;
    private readonly LicenseSharingServer? _licenseSharingServer;

    private readonly Action<string>? _sharingPinChangedHandler;
    private readonly System.ComponentModel.PropertyChangedEventHandler? _locPropertyChangedHandler;
    private readonly Action<ConnectionStatus> _xrayStatusHandler;
    private readonly Action<NetworkStatus> _networkStatusHandler;
    private readonly Action<string> _xrayLogHandler;
    private int _disposed;

    /// <summary>
    /// Each source governs one background activity. A new run cancels the previous source before
    /// replacing it, as _connectionCts and _statsCts do in the connect flow.
    /// </summary>
    private CancellationTokenSource? _connectionCts;
    private CancellationTokenSource? _statsCts;
    private CancellationTokenSource? _serverLoadCts;
    private CancellationTokenSource? _heartbeatCts;
    private CancellationTokenSource? _notificationDebounceCts;
    private CancellationTokenSource? _startupInitializationCts;
    private CancellationTokenSource? _connectivityCts;

    private bool _isLoadingSettings;
    private bool _startupBackgroundServicesStarted;
    private bool _pendingAutoConnect;
    private volatile bool _backgroundPaused;
    private System.Diagnostics.Stopwatch? _connectionStopwatch;
    private ServerInfo? _connectedServer;
    /// <summary>
    /// Session byte totals, added with Interlocked in OnTrafficUpdated and read with
    /// Interlocked.Read for the session text.
    /// </summary>
    private long _sessionUploaded;
    private long _sessionDownloaded;
    private UpdateInfo? _pendingUpdate;

    private bool _directMasterBlocked;
    private bool _whitelistMode;
    private bool _expectWhitelist;
    private bool _masterUnreachableThisConnect;
    /// <summary>
    /// volatile, so the exception filter in ConnectAsync reads the value that DisconnectAsync
    /// wrote.
    /// </summary>
    private volatile bool _userCancelled;
    private IReadOnlyList<PartnerBypassServer>? _partnerServers;
    private string? _savedPartnerJson;
    private string? _savedLastGoodHost;
    private string? _savedLastGoodTransport;
    private double _savedLastGoodKbps;

    private double _licenseRemainingFraction;
    private bool _showReferral;
    private bool _isDeviceLimitExceeded;
    private bool _isCheckingForUpdate;
    private bool _isUpdateAvailable;
    private bool _isMandatoryUpdatePending;
    private bool _isUpdateDownloading;
    private bool _isUpdateProgressIndeterminate;
    private int _updateDownloadProgress;
    private bool _isSendingDiagnosticLogs;
    private int _selectedThemeIndex;

    /// <summary>
    /// Whether Connect and server selection are enabled depends on the status, so both are
    /// re-announced whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnectEnabled))]
    [NotifyPropertyChangedFor(nameof(IsServerSelectionEnabled))]
    private ConnectionStatus _connectionStatus = ConnectionStatus.Disconnected;

    /// <summary>
    /// The network text and colour are computed from this status, so both are re-announced with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NetworkStatusText))]
    [NotifyPropertyChangedFor(nameof(NetworkStatusColor))]
    private NetworkStatus _networkStatus = NetworkStatus.Unknown;

    public ILocalizedTexts Loc => _loc.Texts;

    public string[] AvailableLanguages => _loc.AvailableLanguages;

    /// <summary>
    /// Builds a new array on each read from the current language, so a language switch produces new
    /// item names; the negative index case in SelectedThemeIndex deals with this.
    /// </summary>
    public string[] AvailableThemes => new[] { _loc["Settings_Theme_System"], _loc["Settings_Theme_Light"], _loc["Settings_Theme_Dark"] };

    /// <summary>0 system, 1 light, 2 dark: applied to the app at once and saved.</summary>
    public int SelectedThemeIndex
    {
        get => _selectedThemeIndex;
        set
        {
            // A negative value is never stored.
            if (value < 0)
            {
                // New theme names (a language switch) clear the box while it swaps its items; once
                // that is over, the binding is told -1 and then the theme in use, which it shows again.
                Dispatcher.UIThread.Post(() =>
                {
                    // The field is restored before the second notification, so no theme is applied
                    // or saved; only the binding is refreshed.
                    var inUse = _selectedThemeIndex;
                    _selectedThemeIndex = -1;
                    OnPropertyChanged(nameof(SelectedThemeIndex));
                    _selectedThemeIndex = inUse;
                    OnPropertyChanged(nameof(SelectedThemeIndex));
                });
                return;
            }
            // An index past ThemeValues is ignored, and so is a repeat of the same value, because
            // SetProperty then returns false. Only a real change is applied and saved.
            if (value >= ThemeValues.Length || !SetProperty(ref _selectedThemeIndex, value)) return;
            ApplyTheme();
            // The stored name is the ThemeValues entry, the same string ApplyTheme maps to a
            // variant.
            SaveThemeAsync(ThemeValues[value]).FireAndForget("SaveThemeAsync");
        }
    }

    private void ApplyTheme()
    {
        // Any name other than Light or Dark maps to Default, the system theme. Without a current
        // Application nothing happens.
        if (Avalonia.Application.Current is { } app)
            app.RequestedThemeVariant = ThemeValues[_selectedThemeIndex] switch
            {
                "Light" => ThemeVariant.Light,
                "Dark" => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
    }

    public bool IsDemoBuild => DebugHooks.IsDemo;

    public bool AreStartupRestrictedTabsLocked => !IsStartupInitializationComplete;
    /// <summary>
    /// Besides finished startup, the server tab needs the list to be loaded or non-empty.
    /// </summary>
    public bool IsServerTabEnabled => !AreStartupRestrictedTabsLocked && (ServersLoaded || Servers.Count > 0);
    /// <summary>
    /// Server choice is blocked only while Reconnecting.
    /// </summary>
    public bool IsServerSelectionEnabled => IsServerTabEnabled && ConnectionStatus != ConnectionStatus.Reconnecting;
    public bool IsLicenseTabEnabled => !AreStartupRestrictedTabsLocked;

    /// <summary>
    /// These are the same conditions ConnectAsync re-checks at entry, plus finished startup;
    /// ConnectAsync also validates the key format.
    /// </summary>
    public bool IsConnectEnabled =>
        IsStartupInitializationComplete && IsLicenseActivated && !IsSubscriptionExpired && SelectedServer is not null;

    /// <summary>Auto tunnelling is the split tunnel under its settings name.</summary>
    public bool AutoTunnelingEnabled
    {
        get => SplitTunnelEnabled;
        set => SplitTunnelEnabled = value;
    }

    public bool ShowConnectError => !string.IsNullOrEmpty(ConnectErrorText);
    /// <summary>
    /// A protected session shows either the full state or the warning, depending on
    /// HasConnectivityWarning, which ApplyNetworkStatus sets for Offline and Restricted.
    /// </summary>
    public bool ShowFullyProtected => IsProtected && !HasConnectivityWarning;
    public bool ShowConnectivityWarning => IsProtected && HasConnectivityWarning;
    public bool ShowLatestVersion => IsProtected && !IsUpdateAvailable && !IsSubscriptionExpired;
    public bool ShowSubscriptionEnded => IsSubscriptionExpired;
    public bool ShowRenewLink => !AppBuildInfo.IsStoreBuild;

    /// <summary>
    /// An expired subscription overrides both the text and the colour. Unknown and any unlisted
    /// status show the checking state.
    /// </summary>
    public string NetworkStatusText => IsSubscriptionExpired
        ? _loc["Sub_Ended"]
        : NetworkStatus switch
        {
            NetworkStatus.Online => _loc["Net_Online"],
            NetworkStatus.Restricted => _loc["Net_Restricted"],
            NetworkStatus.Offline => _loc["Net_Offline"],
            _ => _loc["Net_Checking"],
        };

    public IBrush NetworkStatusColor => IsSubscriptionExpired
        ? _brushOffline
        : NetworkStatus switch
        {
            NetworkStatus.Online => _brushOnline,
            NetworkStatus.Restricted => _brushRestricted,
            NetworkStatus.Offline => _brushOffline,
            _ => _brushUnknown,
        };

    // Host callbacks, set by the view that hosts this view model (MainView).
    public Func<string, string, Task<bool>>? ShowConfirmDialog { get; set; }
    public Func<string, string, Task>? ShowMessageDialog { get; set; }
    public Func<string, string, Task>? ShowMandatoryUpdateDialog { get; set; }
    public Func<string, Task>? CopyToClipboard { get; set; }
    public Action<string>? OpenUrlHandler { get; set; }

    /// <summary>Masked key for the licence page: the start and the end, the middle hidden.</summary>
    public string MaskedLicenseKey => ConnectionConfig.Length > 12
        ? ConnectionConfig[..6] + new string('•', 8) + ConnectionConfig[^4..]
        : new string('•', ConnectionConfig.Length);

    /// <summary>
    /// Warns only before expiry and within WarningDays of it. _licenseDaysLeft is null when there
    /// is no expiry date, which fails the pattern.
    /// </summary>
    public bool IsLicenseExpiryWarning => !IsSubscriptionExpired && _licenseDaysLeft is >= 0 and <= SubscriptionMonitorService.WarningDays;
    private int? _licenseDaysLeft;

    [RelayCommand]
    private async Task CopyReferralLinkAsync()
    {
        if (string.IsNullOrEmpty(ReferralLink)) return;
        // With no clipboard callback set, a completed task is awaited and the command does
        // nothing.
        await (CopyToClipboard?.Invoke(ReferralLink) ?? Task.CompletedTask);
    }

    [RelayCommand]
    private async Task ToggleConnectionAsync()
    {
        // Connecting counts as active, so a press during an attempt cancels it through
        // DisconnectAsync.
        if (ConnectionStatus is ConnectionStatus.Connected or ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
            await DisconnectAsync();
        else
            await ConnectAsync();
    }

    [RelayCommand]
    private async Task CopyConnectErrorAsync()
    {
        if (!ShowConnectError) return;
        // Copies as "code: text", the same pair the failure area shows.
        await (CopyToClipboard?.Invoke($"{ConnectErrorCode}: {ConnectErrorText}") ?? Task.CompletedTask);
    }

    [RelayCommand]
    private void ShowSettingHint(string key)
    {
        // Both texts come from keys built from the setting name, e.g. key KillSwitch reads
        // Settings_KillSwitch and Settings_Hint_KillSwitch.
        SettingHintTitle = _loc["Settings_" + key];
        SettingHintText = _loc["Settings_Hint_" + key];
        IsSettingHintPopupOpen = true;
    }

    [RelayCommand]
    private void CloseSettingHint() => IsSettingHintPopupOpen = false;

    internal static void DebugLog(string message) => DesktopDebugLog.Write("Main", message);

    /// <summary>
    /// ToString(3) prints only the first three version parts.
    /// </summary>
    private void DebugLogStartup() =>
        DebugLog($"[Startup] CyroLin {_updateService.CurrentVersion.ToString(3)} on {System.Runtime.InteropServices.RuntimeInformation.OSDescription}");

    // ------------------------------------------------------------------ settings

    private async Task SaveSettingAsync(Action<AppState> change)
    {
        // Reloads the stored state, applies one change and writes it all back, so fields this
        // change does not touch keep their stored values. A failure is only logged.
        try
        {
            var state = await _storage.LoadAppStateAsync();
            change(state);
            await _storage.SaveAppStateAsync(state);
        }
        catch (Exception ex)
        {
            DebugLog("[Settings] не сохранено: " + ex.Message);
        }
    }

    private Task SaveConnectOnStartAsync(bool value) => SaveSettingAsync(s => s.IsAutoConnect = value);

    private Task SaveLanguageAsync(string language) => SaveSettingAsync(s => s.Language = language);

    /// <summary>The stored routing settings reach the xray service even when they equal its defaults.</summary>
    private void PushRoutingSettings()
    {
        _xrayService.SplitTunnelEnabled = SplitTunnelEnabled;
        _xrayService.RussianDirectEnabled = RussianDirectEnabled;
        _xrayService.DirectDnsEnabled = DirectDnsEnabled;
        _xrayService.KillSwitchEnabled = KillSwitchEnabled;
        _xrayService.DnsLeakProtectionEnabled = DnsLeakProtectionEnabled;
    }

    // ------------------------------------------------------------------ servers

    private void SetServers(List<ServerInfo> servers)
    {
        // Indexed by Id ignoring case, so an old entry still matches when only the letter case
        // differs. A duplicate Id in the current list makes ToDictionary throw.
        var previous = Servers.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var server in servers)
        {
            if (previous.TryGetValue(server.Id, out var old))
            {
                // The favourite mark is kept if either the old or the new entry set it; the old
                // ping fills in only when the new entry has none.
                server.IsFavorite |= old.IsFavorite;
                server.Ping ??= old.Ping;
            }
            // _pingMemory is keyed by host, so it also covers a server whose entry is new but
            // whose host was measured before.
            if (server.Ping is null && _pingMemory.TryGetValue(server.Host, out var ping)) server.Ping = ping;
        }
        Servers = new ObservableCollection<ServerInfo>(servers);
        // The selection moves to the new object with the same Id. If that Id is gone from the
        // list, the old object stays selected.
        if (SelectedServer is { } selected)
            SelectedServer = Servers.FirstOrDefault(s => s.Id == selected.Id) ?? selected;
        // The marks are set on the new objects after the selection has moved.
        SyncServerSelectionMarks();
    }

    /// <summary>Search matches the name, country, country code or region; filter 1 keeps the favourites.</summary>
    private void FilterServers()
    {
        // Null search text becomes empty, which skips text matching.
        var query = ServerSearchText?.Trim() ?? "";
        IEnumerable<ServerInfo> items = Servers;
        if (ServerFilterIndex == 1) items = items.Where(s => s.IsFavorite);
        // Case-insensitive substring match on any of the four fields; null fields fail the == true
        // test. E.g. "de" matches a CountryCode of "DE".
        if (query.Length > 0)
            items = items.Where(s => new[] { s.Name, s.Country, s.CountryCode, s.Region }
                .Any(f => f?.Contains(query, StringComparison.OrdinalIgnoreCase) == true));
        // Builds a new collection each time, so the bound view gets a fresh list rather than
        // in-place edits.
        FilteredServers = new ObservableCollection<ServerInfo>(items);
    }

    private void SyncServerSelectionMarks()
    {
        foreach (var server in Servers)
            server.IsSelected = SelectedServer is not null && server.Id == SelectedServer.Id;
    }

    /// <summary>Whether servers can be chosen depends on the list and the connection state, so it is re-announced.</summary>
    private void UpdateServersNetworkState() => OnPropertyChanged(nameof(IsServerSelectionEnabled));

    private async Task RunPingSweepAsync(List<ServerInfo> servers, CancellationToken ct)
    {
        // The measured pings are read back from the server objects into _pingMemory. A host with
        // no result is removed, so SetServers cannot reuse a stale ping for it.
        await _pingService.MeasureAllServersAsync(servers, ct);
        foreach (var server in servers)
        {
            if (server.Ping is { } ping) _pingMemory[server.Host] = ping;
            else _pingMemory.TryRemove(server.Host, out _);
        }
        // Saves the whole current Servers list, not only the measured subset.
        await _storage.SaveServerPingsAsync(Servers.ToList(), ct);
    }

    private async Task LoadServersFromSubscriptionAsync(bool forceSync = false, bool silent = true)
    {
        if (!AccessKeyValidator.IsValidKey(ConnectionConfig)) return;
        // Unless forced, a refresh within five minutes of the cached list is skipped; when no
        // cache time is stored, the refresh goes ahead.
        if (!forceSync && await _storage.GetServersCachedAtAsync() is { } cachedAt && DateTime.UtcNow - cachedAt < TimeSpan.FromMinutes(5))
            return;
        if (!silent) IsLoadingServers = true;
        try
        {
            await RefreshServersOnlineAsync(CancellationToken.None);
            // ServersLoaded only ever turns on here; an empty result leaves it as it was.
            ServersLoaded = Servers.Count > 0 || ServersLoaded;
            await MeasureServerPingsInBackgroundAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            DebugLog("[Servers] список не обновлён: " + ex.Message);
        }
        finally
        {
            // Also cleared for silent runs, which never set it.
            IsLoadingServers = false;
        }
    }

    // -------------------------------------------------------------- subscription

    private void UpdateSubscriptionUi(UserSubscription subscription)
    {
        IsSubscriptionExpired = subscription.IsExpired;
        LicenseStatusText = subscription.IsActive && !subscription.IsExpired ? _loc["License_Active"] : _loc["License_Inactive"];
        LicenseTypeText = ConnectionConfig.StartsWith(AccessKeyValidator.PrefixTrial, StringComparison.Ordinal)
            ? _loc["License_TypeTrial"] : _loc["License_TypePermanent"];

        if (subscription.ExpireDate is { } expires)
        {
            var left = expires - DateTime.UtcNow;
            // Days are truncated and floored at 0, e.g. 2.9 days gives 2 and an expiry already
            // past gives 0.
            _licenseDaysLeft = Math.Max(0, (int)left.TotalDays);
            // Picks the largest unit that has at least one: 3.5 days shows 3 days, 5.2 hours shows
            // 5 hours, and anything shorter shows minutes, never below 0.
            LicenseRemainingText = left.TotalDays >= 1 ? string.Format(_loc["License_DaysLeft"], (int)left.TotalDays)
                : left.TotalHours >= 1 ? string.Format(_loc["License_HoursLeft"], (int)left.TotalHours)
                : string.Format(_loc["License_MinutesLeft"], Math.Max(0, (int)left.TotalMinutes));
            // A month is the usual period, so the bar shows the share of 30 days left.
            LicenseRemainingFraction = Math.Clamp(left.TotalDays / 30, 0, 1);
            LicenseExpiresText = string.Format(_loc["License_Until"], expires.ToLocalTime().ToString("dd.MM.yyyy"));
            // Expired wins over the time left; less than one day shows hours.
            SubscriptionStatusText = subscription.IsExpired ? _loc["Sub_Expired"]
                : left.TotalDays >= 1 ? string.Format(_loc["Sub_DaysFormat"], (int)left.TotalDays)
                : string.Format(_loc["Sub_HoursFormat"], Math.Max(0, (int)left.TotalHours));
        }
        else
        {
            // No expiry date means unlimited: a full bar and no expiry warning.
            _licenseDaysLeft = null;
            LicenseRemainingText = _loc["License_Unlimited"];
            LicenseRemainingFraction = 1;
            LicenseExpiresText = string.Empty;
            SubscriptionStatusText = subscription.IsActive ? _loc["Sub_Active"] : _loc["Sub_Expired"];
        }

        // Bytes are shown in GiB (1073741824 is 1024³) with at most one decimal; a total of zero
        // or less reads as unlimited.
        LicenseTrafficText = subscription.TotalTrafficBytes > 0
            ? string.Format(_loc["License_TrafficFormat"],
                (subscription.UsedTrafficBytes / 1073741824.0).ToString("0.#"),
                (subscription.TotalTrafficBytes / 1073741824.0).ToString("0.#"))
            : _loc["License_TrafficUnlimited"];
        // Both are computed properties with no notified backing field, so they are announced by
        // hand.
        OnPropertyChanged(nameof(IsLicenseExpiryWarning));
        OnPropertyChanged(nameof(MaskedLicenseKey));
    }

    private async Task RefreshSubscriptionStatusAsync(CancellationToken ct = default)
    {
        try
        {
            // Reads the stored subscription, not the server. Nothing changes when none is stored,
            // and the UI update is posted to the UI thread.
            var subscription = await _storage.LoadSubscriptionAsync(ct);
            if (subscription is not null)
                Dispatcher.UIThread.Post(() => UpdateSubscriptionUi(subscription));
        }
        catch (Exception ex)
        {
            DebugLog("[License] состояние не прочитано: " + ex.Message);
        }
    }

    private void OnSubscriptionExpired() => Dispatcher.UIThread.Post(() =>
    {
        IsSubscriptionExpired = true;
        EndSessionForSubscription(_loc["Sub_Expired"]);
    });

    private void OnSubscriptionMonitorInvalid(string message) => Dispatcher.UIThread.Post(() =>
    {
        IsLicenseActivated = false;
        LicenseStatusText = _loc["License_Inactive"];
        EndSessionForSubscription(message);
    });

    private void OnSubscriptionMonitorWarning(int daysLeft) => Dispatcher.UIThread.Post(() =>
        SendNotification(_loc["Notify_SubWarningTitle"], string.Format(_loc["Sub_ExpiringDaysWarning"], daysLeft)));

    private void OnDeviceLimitExceededWarning(int online, int limit) => Dispatcher.UIThread.Post(() =>
    {
        IsDeviceLimitExceeded = true;
        EndSessionForSubscription(string.Format(_loc["Sub_DeviceLimitExceeded"], online, limit));
    });

    private void EndSessionForSubscription(string message)
    {
        // Disconnects only when something is active; the notification is sent either way.
        if (ConnectionStatus != ConnectionStatus.Disconnected)
            DisconnectAsync().FireAndForget("DisconnectForSubscription");
        SendNotification(_loc["Notify_SubExpiredTitle"], message, isError: true);
    }

    // ------------------------------------------------------------------ traffic

    private void OnTrafficUpdated(long uploaded, long downloaded)
    {
        // The totals are added atomically. The per-second texts use this update's values, and the
        // session text uses the running totals.
        Interlocked.Add(ref _sessionUploaded, uploaded);
        Interlocked.Add(ref _sessionDownloaded, downloaded);
        Dispatcher.UIThread.Post(() =>
        {
            DownloadSpeed = TrafficStats.FormatBytes(downloaded) + "/s";
            UploadSpeed = TrafficStats.FormatBytes(uploaded) + "/s";
            SessionTrafficText = string.Format(_loc["Traffic_SessionUsed"],
                TrafficStats.FormatBytes(Interlocked.Read(ref _sessionUploaded) + Interlocked.Read(ref _sessionDownloaded)));
        });
        // Unsaved bytes build up until 30 seconds have passed since the last persist, e.g. updates
        // each second are written about twice a minute.
        _unsavedTraffic += uploaded + downloaded;
        if (DateTime.UtcNow - _lastTrafficPersist >= TimeSpan.FromSeconds(30)) PersistTrafficAsync().FireAndForget("PersistTraffic");
    }

    private long _unsavedTraffic;

    private async Task PersistTrafficAsync()
    {
        // The time is stamped before the save, so updates arriving while it runs do not each start
        // another save.
        _lastTrafficPersist = DateTime.UtcNow;
        // Exchange takes the pending bytes and zeroes the counter in one step; bytes added
        // afterwards wait for the next persist.
        var bytes = Interlocked.Exchange(ref _unsavedTraffic, 0);
        if (bytes == 0) return;
        var state = await _storage.LoadAppStateAsync();
        ResetTrafficCountersIfNeeded(state);
        // The same bytes are added to the daily, monthly and total counters after
        // ResetTrafficCountersIfNeeded has run on the loaded state.
        state.DailyTrafficUsedBytes += bytes;
        state.MonthlyTrafficUsedBytes += bytes;
        state.TotalTrafficUsedBytes += bytes;
        await _storage.SaveAppStateAsync(state);
        Dispatcher.UIThread.Post(() => UpdateTrafficDisplay(state));
    }

    // ------------------------------------------------------------------ network

    private void ApplyNetworkStatus(NetworkStatus status)
    {
        // The previous status is kept for the notification test below.
        var previous = NetworkStatus;
        NetworkStatus = status;
        UpdateServersNetworkState();
        HasConnectivityWarning = status is NetworkStatus.Offline or NetworkStatus.Restricted;
        // Notifies only on a change into Offline from a known state, so a first result of Offline
        // after Unknown stays silent.
        if (status == NetworkStatus.Offline && previous != NetworkStatus.Offline && previous != NetworkStatus.Unknown)
            SendNotification(_loc["Notify_NoInternetTitle"], _loc["Home_StatusNoInternet"], isError: true);
    }
}
