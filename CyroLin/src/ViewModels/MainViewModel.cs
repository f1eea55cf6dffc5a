/*
 * Drives the main screen's state: the constructor stores the injected services and subscribes to
 * their events, then starts an unawaited startup sequence unless demo mode applies its own state.
 * Handlers from service threads post their UI work to the Avalonia UI thread, and each handler
 * kept in a field is the same delegate Dispose later removes. Startup runs in a fixed order:
 * language, settings, the saved key, a local key check, background services, then servers (cache
 * first, then online). Only after servers load is initialization marked complete, texts refreshed
 * and auto-connect considered. Dispose runs once, detaches every subscription and cancels
 * outstanding work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CyroLin.Models;
using CyroLin.Services;
using CyroLin.Services.Xray;

namespace CyroLin.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Computed once per instance; LoadSettingsAsync only queries the auto-start service when this
    /// is true.
    /// </summary>
    public bool IsDesktopPlatform { get; } =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||
        RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ||
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    /// <summary>
    /// True only on Windows and macOS; Linux counts as desktop above but not here.
    /// </summary>
    public bool IsTrayConfigurable { get; } =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    /// <summary>
    /// Shown on Windows and macOS and on any other platform that is not Linux, Android or iOS.
    /// </summary>
    public bool ShowCustomCloseButton { get; } =
        !RuntimeInformation.IsOSPlatform(OSPlatform.Linux) &&
        !OperatingSystem.IsAndroid() &&
        !OperatingSystem.IsIOS();

    /// <summary>
    /// Keys compare ordinal-ignore-case, so two names differing only in letter case share one
    /// entry; the concurrent type allows writes from several threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _pingMemory = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Volatile so a thread reading the reference sees the latest assignment; it starts as an empty
    /// array rather than null.
    /// </summary>
    private volatile IReadOnlyList<string> _lastKnownBridges = Array.Empty<string>();

    /// <summary>
    /// The license sharing server is optional; without it no PIN handler is attached and SharingPin
    /// stays empty. Events are subscribed before InitializeAsync starts so changes raised during
    /// startup are not missed.
    /// </summary>
    public MainViewModel(
        IAccountService accountService,
        ISubscriptionService subscriptionService,
        IPingService pingService,
        INetworkStatusService networkStatusService,
        IXrayService xrayService,
        ITrafficMonitorService trafficMonitor,
        IAutoStartService autoStartService,
        ILocalizationService localizationService,
        ILocalStorageRepository storage,
        INotificationService notificationService,
        ISubscriptionMonitorService subscriptionMonitor,
        IUpdateService updateService,
        IDiagnosticLogService diagnosticLogService,
        System.Net.Http.IHttpClientFactory httpClientFactory,
        MasterDirectoryResolver directoryResolver,
        LicenseSharingServer? licenseSharingServer = null)
    {
        _accountService = accountService;
        _directoryResolver = directoryResolver;
        _subscriptionService = subscriptionService;
        _pingService = pingService;
        _networkStatusService = networkStatusService;
        _xrayService = xrayService;
        _trafficMonitor = trafficMonitor;
        _autoStartService = autoStartService;
        _loc = localizationService;
        _storage = storage;
        _notificationService = notificationService;
        _subscriptionMonitor = subscriptionMonitor;
        _updateService = updateService;
        _diagnosticLogService = diagnosticLogService;
        _httpClientFactory = httpClientFactory;
        _licenseSharingServer = licenseSharingServer;

        if (_licenseSharingServer != null)
        {
            // Kept in a field so Dispose can detach the same delegate.
            // The PIN changes on the server's own threads; the bound property is set on the UI thread.
            _sharingPinChangedHandler = pin => Avalonia.Threading.Dispatcher.UIThread.Post(() => SharingPin = pin);
            _licenseSharingServer.OnPinChanged += _sharingPinChangedHandler;
        }

        // Lets the Xray service ask the network status service for a fresh check on demand,
        // passing its own cancellation token.
        _xrayService.NetworkStateProvider = ct => _networkStatusService.CheckNowAsync(ct);

        _accountService.OnSubscriptionExpired += OnSubscriptionExpired;

        _subscriptionMonitor.OnSubscriptionInvalid += OnSubscriptionMonitorInvalid;
        _subscriptionMonitor.OnSubscriptionWarning += OnSubscriptionMonitorWarning;
        _subscriptionMonitor.OnDeviceLimitExceeded += OnDeviceLimitExceededWarning;
        _selectedLanguage = _loc.CurrentLanguage;
        // Fills every visible text from the current language before the view first binds, so no
        // label starts empty.
        ApplyLocalizedDefaults();

        // On a language change, Loc and the theme names are re-raised so bindings re-read them,
        // and status texts are rebuilt for the current connection state.
        _locPropertyChangedHandler = (_, _) =>
        {
            OnPropertyChanged(nameof(Loc));
            RefreshLocalizedTexts();
            OnPropertyChanged(nameof(AvailableThemes));
            OnPropertyChanged(nameof(SelectedThemeIndex));
        };
        _loc.PropertyChanged += _locPropertyChangedHandler;

        _trafficMonitor.OnTrafficUpdated += OnTrafficUpdated;

        _xrayStatusHandler = status =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => HandleExternalStatusChange(status));
        };
        _xrayService.OnStatusChanged += _xrayStatusHandler;

        // The verdict reaches the Xray service synchronously on the raising thread; only the UI
        // update is posted to the dispatcher.
        _networkStatusHandler = status =>
        {
            _xrayService.NoteNetworkVerdict(status);
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyNetworkStatus(status));
        };
        _networkStatusService.StatusChanged += _networkStatusHandler;

        _xrayLogHandler = log => DebugLog($"[Xray] {log}");
        _xrayService.OnLogReceived += _xrayLogHandler;

        // Demo mode stops here: no startup logging, no background services and no InitializeAsync.
        if (DebugHooks.IsDemo)
        {
            ApplyDemoState();
            return;
        }

        DebugLogStartup();

        // Not awaited; the constructor returns at once and startup continues asynchronously, with
        // failures reported under the given label.
        InitializeAsync().FireAndForget("InitializeAsync");
    }

    public void Dispose()
    {
        // Exchange returns the old flag, so only the first caller, even among concurrent ones,
        // gets past this check; any later call returns immediately.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // Each unsubscription has its own try so one failing removal does not prevent the rest.
        try { _accountService.OnSubscriptionExpired -= OnSubscriptionExpired; } catch { }
        try { _subscriptionMonitor.OnSubscriptionInvalid -= OnSubscriptionMonitorInvalid; } catch { }
        try { _subscriptionMonitor.OnSubscriptionWarning -= OnSubscriptionMonitorWarning; } catch { }
        try { _subscriptionMonitor.OnDeviceLimitExceeded -= OnDeviceLimitExceededWarning; } catch { }
        try
        {
            if (_locPropertyChangedHandler != null)
            {
                _loc.PropertyChanged -= _locPropertyChangedHandler;
            }
        }
        catch
        {
        }
        try { _trafficMonitor.OnTrafficUpdated -= OnTrafficUpdated; } catch { }
        try { _xrayService.OnStatusChanged -= _xrayStatusHandler; } catch { }
        try { _xrayService.OnLogReceived -= _xrayLogHandler; } catch { }
        try { _networkStatusService.StatusChanged -= _networkStatusHandler; } catch { }
        // Stopped after its handler is detached, so a final status change cannot reach this view
        // model.
        try { _networkStatusService.Stop(); } catch { }
        try
        {
            if (_licenseSharingServer != null && _sharingPinChangedHandler != null)
            {
                _licenseSharingServer.OnPinChanged -= _sharingPinChangedHandler;
            }
        }
        catch
        {
        }

        // Cancels whatever work is in flight; the null-conditional covers sources that were never
        // created.
        _connectionCts?.Cancel();
        _statsCts?.Cancel();
        _serverLoadCts?.Cancel();
        _heartbeatCts?.Cancel();
        _notificationDebounceCts?.Cancel();
        _startupInitializationCts?.Cancel();
        _connectivityCts?.Cancel();
    }

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private string _currentServerName = string.Empty;

    [ObservableProperty]
    private string _currentServerFlag = string.Empty;

    [ObservableProperty]
    private string _currentIp = string.Empty;

    [ObservableProperty]
    private string _currentPing = string.Empty;

    [ObservableProperty]
    private string _downloadSpeed = string.Empty;

    [ObservableProperty]
    private string _uploadSpeed = string.Empty;

    [ObservableProperty]
    private string _currentProtocol = "ShadowLink";

    [ObservableProperty]
    private string _connectionTime = "00:00:00";

    /// <summary>
    /// Also raises ShowConnectError, so anything bound to it updates whenever the error text
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowConnectError))]
    private string _connectErrorText = string.Empty;

    [ObservableProperty]
    private string _connectErrorCode = string.Empty;

    [ObservableProperty]
    private string _connectButtonText = string.Empty;

    [ObservableProperty]
    private double _connectButtonOpacity = 1;

    [ObservableProperty]
    private string _serverSwitchConfirmText = string.Empty;

    [ObservableProperty]
    private string _sharingPin = string.Empty;

    [ObservableProperty]
    private string _serverSearchText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ServerInfo> _servers = new();

    [ObservableProperty]
    private ObservableCollection<ServerInfo> _filteredServers = new();

    [ObservableProperty]
    private string _connectionConfig = string.Empty;

    [ObservableProperty]
    private string _licenseKeyInput = string.Empty;

    [ObservableProperty]
    private bool _showNotifications = true;

    [ObservableProperty]
    private bool _minimizeToTray = true;

    [ObservableProperty]
    private bool _splitTunnelEnabled = true;

    [ObservableProperty]
    private bool _russianDirectEnabled = true;

    [ObservableProperty]
    private bool _directDnsEnabled = true;

    [ObservableProperty]
    private bool _dnsLeakProtectionEnabled = true;

    [ObservableProperty]
    private string _settingHintTitle = string.Empty;

    [ObservableProperty]
    private string _settingHintText = string.Empty;

    [ObservableProperty]
    private string _sessionTrafficText = string.Empty;

    [ObservableProperty]
    private string _dailyTrafficText = string.Empty;

    [ObservableProperty]
    private string _monthlyTrafficText = string.Empty;

    [ObservableProperty]
    private string _totalTrafficText = string.Empty;

    [ObservableProperty]
    private string _subscriptionStatusText = string.Empty;

    [ObservableProperty]
    private string _licenseStatusText = string.Empty;

    [ObservableProperty]
    private string _licenseTypeText = string.Empty;

    [ObservableProperty]
    private string _licenseRemainingText = string.Empty;

    [ObservableProperty]
    private string _licenseTrafficText = string.Empty;

    [ObservableProperty]
    private string _licenseDevicesText = string.Empty;

    private string _licenseExpiresText = string.Empty;

    private string _referralLink = string.Empty;

    private string _referralHelpText = string.Empty;

    private string _updateStatusText = string.Empty;

    private string _currentVersionText = string.Empty;

    private string _renewEmail = string.Empty;
    private string _renewSubId = string.Empty;

    private string _diagnosticLogStatusText = string.Empty;

    [ObservableProperty]
    private string _diagnosticLogReportId = string.Empty;

    private string _trayConnectionText = string.Empty;

    private string _selectedLanguage = string.Empty;

    /// <summary>
    /// MinValue means no traffic persist has happened yet, so any elapsed-time comparison against
    /// it treats it as long ago.
    /// </summary>
    private DateTime _lastTrafficPersist = DateTime.MinValue;

    /// <summary>
    /// Starts completed so awaiting it before any teardown has run returns immediately.
    /// </summary>
    private Task _userTeardown = Task.CompletedTask;

    private void ApplyLocalizedDefaults()
    {
        StatusText = _loc["Home_StatusDisconnected"];
        CurrentServerName = _loc["Home_ServerDefault"];
        CurrentServerFlag = string.Empty;
        CurrentIp = _loc["Home_IpDefault"];
        CurrentPing = _loc["Home_PingDefault"];
        DownloadSpeed = _loc["Home_DownloadDefault"];
        UploadSpeed = _loc["Home_UploadDefault"];
        // Until startup completes the button reads as initializing rather than offering to
        // connect.
        ConnectButtonText = IsStartupInitializationComplete ? _loc["Home_ConnectVpn"] : _loc["Home_Initializing"];
        TrayConnectionText = _loc["Tray_Connect"];
    }

    /// <summary>
    /// Before startup completes only the tray and button texts change, so the loading message in
    /// StatusText is kept. Connecting and Reconnecting leave the tray text as it was. The server
    /// label falls back to the default only when nothing is selected.
    /// </summary>
    private void RefreshLocalizedTexts()
    {
        if (!IsStartupInitializationComplete)
        {
            TrayConnectionText = _loc["Tray_Connect"];
            ConnectButtonText = _loc["Home_Initializing"];
            return;
        }

        if (ConnectionStatus == ConnectionStatus.Disconnected)
        {
            StatusText = _loc["Home_StatusDisconnected"];
            ConnectButtonText = _loc["Home_ConnectVpn"];
            TrayConnectionText = _loc["Tray_Connect"];
            CurrentIp = _loc["Home_IpDefault"];
            CurrentPing = _loc["Home_PingDefault"];
            DownloadSpeed = _loc["Home_DownloadDefault"];
            UploadSpeed = _loc["Home_UploadDefault"];
        }
        else if (ConnectionStatus == ConnectionStatus.Connected)
        {
            StatusText = _loc["Home_StatusConnected"];
            ConnectButtonText = _loc["Home_DisconnectVpn"];
            TrayConnectionText = _loc["Tray_Disconnect"];
        }
        else if (ConnectionStatus == ConnectionStatus.Connecting)
        {
            StatusText = _loc["Home_StatusConnecting"];
            ConnectButtonText = _loc["Home_Connecting"];
        }
        else if (ConnectionStatus == ConnectionStatus.Reconnecting)
        {
            StatusText = _loc["Home_StatusReconnecting"];
            ConnectButtonText = _loc["Home_Connecting"];
        }

        if (SelectedServer is null)
        {
            CurrentServerName = _loc["Home_ServerDefault"];
            CurrentServerFlag = string.Empty;
        }

        OnPropertyChanged(nameof(NetworkStatusText));

        // Subscription texts are rebuilt asynchronously so they also pick up the new language.
        RefreshSubscriptionStatusAsync().FireAndForget("RefreshSubscriptionStatusAsync");
    }

    private async Task InitializeAsync()
    {
        // If InitializeAsync runs again, the previous run's token is cancelled first so its
        // background tasks stop.
        _startupInitializationCts?.Cancel();
        _startupInitializationCts?.Dispose();
        _startupInitializationCts = new CancellationTokenSource();
        var ct = _startupInitializationCts.Token;

        // Directory resolution runs in the background and is not awaited before anything else
        // here.
        _directoryResolver.ResolveAndApplyAsync().FireAndForget("MasterDirectoryResolver");

        // Language loads first so every formatted string below uses the saved language.
        await LoadLanguageAsync();

        await LoadSettingsAsync();
        var savedKey = await _storage.LoadActivationKeyAsync();
        ConnectionConfig = savedKey;
        CurrentVersionText = string.Format(_loc["Update_CurrentVersion"], _updateService.CurrentVersion.ToString(3));

        // The offline format check comes first, so the UI reflects the saved key before any
        // network reply.
        CheckLicenseLocal();

        // The flag keeps a repeated InitializeAsync from starting these services a second time.
        if (!_startupBackgroundServicesStarted)
        {
            _accountService.StartBackgroundRefresh();
            _subscriptionMonitor.Start();
            _networkStatusService.Start();
            _startupBackgroundServicesStarted = true;
        }

        PrewarmBypassDomainsAsync(ct).FireAndForget("PrewarmBypassDomainsAsync");

        CheckLicenseOnlineAsync(ct).FireAndForget("CheckLicenseOnlineAsync");

        // Awaited so the completion flag below is set only after the server list has been loaded
        // or given up on.
        await LoadServersOnStartupAsync(ct);

        IsStartupInitializationComplete = true;
        RefreshLocalizedTexts();

        if (ConnectionStatus == ConnectionStatus.Disconnected && SelectedServer is null)
        {
            StatusText = _loc["Home_SelectServerPrompt"];
        }

        // Auto-connect needs the saved setting or a pending request, an activated and unexpired
        // license, and a selected server.
        if ((ConnectOnStart || _pendingAutoConnect) && IsLicenseActivated && !IsSubscriptionExpired && SelectedServer is not null)
        {
            ConnectAsync().FireAndForget("ConnectAsync");
        }

        CheckForUpdateOnStartupAsync().FireAndForget("CheckForUpdateOnStartupAsync");
        // Uses the startup token, so cancelling it in Dispose ends the watch loop.
        WatchForUpdatesAsync(ct).FireAndForget("WatchForUpdatesAsync");
    }

    /// <summary>
    /// Seeds the bypass list from storage, ignoring a failed read, and installs a callback that
    /// saves later lists without waiting. Bridges and geo data come from saved state; a remote
    /// refresh happens only when a master URL is stored. A failure loading app state is not caught
    /// here and ends the task.
    /// </summary>
    private async Task PrewarmBypassDomainsAsync(CancellationToken ct)
    {
        var appState = await _storage.LoadAppStateAsync(ct);
        try
        {
            BypassDomainsProvider.Seed(await _storage.LoadBypassListJsonAsync(ct));
        }
        catch
        {
        }
        BypassDomainsProvider.PersistList = json =>
            _storage.SaveBypassListJsonAsync(json).FireAndForget("SaveBypassList");

        BypassDomainsProvider.Bridges = CollectKnownBridges(appState);
        GeoUpdateService.SeedFromCache();
        if (!string.IsNullOrEmpty(appState.MasterUrl))
        {
            await BypassDomainsProvider.RefreshAsync(appState.MasterUrl, ct);
            GeoUpdateService.RefreshAsync(appState.MasterUrl, ct).FireAndForget("GeoUpdate.Refresh");
        }
    }

    /// <summary>
    /// Only checks the key's format; a valid key marks the license active and clears the expired
    /// flag until the online check says otherwise.
    /// </summary>
    private void CheckLicenseLocal()
    {
        if (string.IsNullOrWhiteSpace(ConnectionConfig) ||
            !AccessKeyValidator.IsValidKey(ConnectionConfig))
        {
            IsLicenseActivated = false;
            return;
        }

        IsLicenseActivated = true;
        IsSubscriptionExpired = false;
    }

    /// <summary>
    /// Silently skips when the key is missing or malformed; any failure, including cancellation, is
    /// swallowed and leaves the local result in place.
    /// </summary>
    private async Task CheckLicenseOnlineAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(ConnectionConfig) ||
            !AccessKeyValidator.IsValidKey(ConnectionConfig))
        {
            return;
        }

        try
        {
            var sub = await _accountService.RefreshSubscriptionAsync(ct);
            if (sub is not null)
            {
                // The refresh may finish on a background thread, so the UI update is posted to the
                // dispatcher.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => UpdateSubscriptionUi(sub));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cached servers are shown first so the list is usable at once. With a cache, the online
    /// refresh runs in the background; without one, startup waits for it for up to 10 seconds.
    /// </summary>
    private async Task LoadServersOnStartupAsync(CancellationToken ct)
    {
        IsLoadingServers = true;
        StatusText = _loc["Startup_LoadingServers"];
        ConnectButtonOpacity = 0.6;

        await TryRestoreCachedServersAsync();
        var hadCached = Servers.Count > 0;
        if (hadCached)
        {
            ServersLoaded = true;
            OnPropertyChanged(nameof(IsServerTabEnabled));
            OnPropertyChanged(nameof(IsServerSelectionEnabled));
        }

        if (!string.IsNullOrWhiteSpace(ConnectionConfig) &&
            AccessKeyValidator.IsValidKey(ConnectionConfig))
        {
            if (hadCached)
            {
                RefreshServersOnlineAsync(ct).FireAndForget("RefreshServersOnlineAsync");
            }
            else
            {
                try
                {
                    // Linked to the startup token, so either Dispose or the 10-second timeout
                    // stops the first fetch; the resulting exception is caught and startup
                    // continues with whatever list exists.
                    using var firstFetchCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    firstFetchCts.CancelAfter(TimeSpan.FromSeconds(10));
                    await RefreshServersOnlineAsync(firstFetchCts.Token);
                }
                catch
                {
                }
            }
        }

        if (Servers.Count > 0)
        {
            FilterServers();

            if (SelectedServer is null)
            {
                await RestoreSelectedServerAsync();
            }

            if (SelectedServer is null)
            {
                // Falls back to the first server when the ping service names no best one, for
                // example before any pings have been measured.
                var bestServer = _pingService.GetBestServer(Servers.ToList()) ?? Servers.FirstOrDefault();
                if (bestServer is not null)
                {
                    SelectedServer = bestServer;
                    CurrentServerName = bestServer.Name;
                    CurrentServerFlag = bestServer.CountryCode;
                }
            }

            ServersLoaded = true;
            OnPropertyChanged(nameof(IsServerTabEnabled));
            OnPropertyChanged(nameof(IsServerSelectionEnabled));

            MeasureServerPingsInBackgroundAsync(ct).FireAndForget("MeasureServerPingsInBackgroundAsync");
        }

        // Reset even when no servers were found, so the button is not left dimmed.
        IsLoadingServers = false;
        ConnectButtonOpacity = 1;
    }

    /// <summary>
    /// Each call cancels the previous refresh so only the newest one applies its result.
    /// </summary>
    private async Task RefreshServersOnlineAsync(CancellationToken ct)
    {
        _serverLoadCts?.Cancel();
        _serverLoadCts = new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _serverLoadCts.Token);

        var servers = await _subscriptionService.FetchServersOnlineAsync(ConnectionConfig, linked.Token);
        // An empty result leaves both the stored cache and the displayed list as they were.
        if (servers.Count == 0)
        {
            return;
        }

        // Saved before being applied, so the cache is updated even if applying later fails.
        await _storage.SaveServersAsync(servers, linked.Token);

        void Apply()
        {
            SetServers(servers);
            FilterServers();

            // In a demo build without a license, a sample server is preferred when nothing is
            // selected, then the first server.
            if (IsDemoBuild && !IsLicenseActivated)
            {
                if (SelectedServer is null)
                {
                    SelectedServer = Servers.FirstOrDefault(x => x.IsSample) ?? Servers.FirstOrDefault();
                    if (SelectedServer is not null)
                    {
                        CurrentServerName = SelectedServer.Name;
                        CurrentServerFlag = SelectedServer.CountryCode;
                    }
                }
            }
        }

        // Applies inline when already on the UI thread; otherwise it marshals there and waits.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Apply();
        }
        else
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(Apply);
        }
    }

    private async Task MeasureServerPingsInBackgroundAsync(CancellationToken ct)
    {
        // A copy, so changes to the collection during the sweep do not affect which servers are
        // pinged.
        var listSnapshot = Servers.ToList();
        if (listSnapshot.Count == 0)
        {
            return;
        }

        await RunPingSweepAsync(listSnapshot, ct);
        // The filter is reapplied after the sweep so the list reflects the new ping results.
        Avalonia.Threading.Dispatcher.UIThread.Post(FilterServers);
    }

    /// <summary>
    /// Selection falls through three steps: keep an existing selection, restore the saved one, else
    /// take the first cached server and its protocol. Any failure is swallowed, leaving the list
    /// empty for the online load to fill.
    /// </summary>
    private async Task TryRestoreCachedServersAsync()
    {
        try
        {
            var cachedServers = await _storage.LoadServersAsync();
            if (cachedServers.Count == 0)
            {
                return;
            }

            SetServers(cachedServers);
            FilterServers();

            if (SelectedServer is not null)
            {
                return;
            }

            await RestoreSelectedServerAsync();
            if (SelectedServer is not null)
            {
                return;
            }

            var fallbackServer = cachedServers.FirstOrDefault();
            if (fallbackServer is null)
            {
                return;
            }

            SelectedServer = fallbackServer;
            CurrentServerName = fallbackServer.Name;
            CurrentServerFlag = fallbackServer.CountryCode;
            CurrentProtocol = fallbackServer.Protocol;
        }
        catch
        {
        }
    }

    private static bool IsNetworkCurrentlyAvailable()
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        }
        catch
        {
            // A failed query counts as available, so an exception here never blocks connection
            // logic.
            return true;
        }
    }

    /// <summary>
    /// The loading flag is raised while values are copied from storage and cleared in finally even
    /// when loading throws.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        try
        {
            _isLoadingSettings = true;
            var appState = await _storage.LoadAppStateAsync();
            ConnectOnStart = appState.IsAutoConnect;
            ShowNotifications = appState.ShowNotifications;
            MinimizeToTray = appState.MinimizeToTrayOnClose;
            MinimizeOnConnect = appState.MinimizeOnConnect;
            SplitTunnelEnabled = appState.SplitTunnelEnabled;
            RussianDirectEnabled = appState.RussianDirectEnabled;
            DirectDnsEnabled = appState.DirectDnsEnabled;
            KillSwitchEnabled = appState.KillSwitchEnabled;
            DnsLeakProtectionEnabled = appState.DnsLeakProtectionEnabled;
            PushRoutingSettings();
            // FindIndex returns -1 for an unknown or missing theme, which Max turns into 0; the
            // field is set directly and the change raised by hand.
            _selectedThemeIndex = Math.Max(0, Array.FindIndex(
                ThemeValues,
                v => string.Equals(v, appState.Theme, StringComparison.OrdinalIgnoreCase)));
            OnPropertyChanged(nameof(SelectedThemeIndex));
            ApplyTheme();

            // Counters are reset on the loaded object before display; nothing here writes them
            // back to storage.
            ResetTrafficCountersIfNeeded(appState);
            UpdateTrafficDisplay(appState);

            if (IsDesktopPlatform)
            {
                // The auto-start query runs on the thread pool. When it is enabled,
                // SetAutoStart(true) is applied again in the background.
                var autoStartEnabled = await Task.Run(() => _autoStartService.IsAutoStartEnabled());
                StartWithSystem = autoStartEnabled;
                if (autoStartEnabled)
                {
                    Task.Run(() => _autoStartService.SetAutoStart(true)).FireAndForget("RefreshAutoStart");
                }
            }
        }
        catch
        {
        }
        finally
        {
            _isLoadingSettings = false;
        }
    }

    /// <summary>
    /// The daily counter resets when its stored date is before today in UTC. The monthly counter
    /// resets when the stored month number (1 to 12) differs from the current UTC month.
    /// </summary>
    private void ResetTrafficCountersIfNeeded(AppState state)
    {
        var today = DateTime.UtcNow.Date;
        if (state.DailyTrafficResetDate.Date < today)
        {
            state.DailyTrafficUsedBytes = 0;
            state.DailyTrafficResetDate = today;
        }

        if (state.MonthlyTrafficResetMonth != DateTime.UtcNow.Month)
        {
            state.MonthlyTrafficUsedBytes = 0;
            state.MonthlyTrafficResetMonth = DateTime.UtcNow.Month;
        }
    }

    /// <summary>
    /// With no state passed in, it loads app state by blocking on a thread-pool task. If that
    /// fails, the texts keep their previous values.
    /// </summary>
    private void UpdateTrafficDisplay(AppState? state = null)
    {
        var appState = state;
        if (appState is null)
        {
            try
            {
                appState = Task.Run(() => _storage.LoadAppStateAsync()).GetAwaiter().GetResult();
            }
            catch
            {
                return;
            }
        }

        // The session figure is upload plus download, so 3 MB up and 7 MB down show as 10 MB.
        SessionTrafficText =
            string.Format(_loc["Traffic_SessionUsed"], TrafficStats.FormatBytes(_sessionUploaded + _sessionDownloaded));
        DailyTrafficText =
            string.Format(_loc["Traffic_DailyUsed"], TrafficStats.FormatBytes(appState.DailyTrafficUsedBytes));
        MonthlyTrafficText =
            string.Format(_loc["Traffic_MonthlyUsed"], TrafficStats.FormatBytes(appState.MonthlyTrafficUsedBytes));
        TotalTrafficText =
            string.Format(_loc["Traffic_TotalUsed"], TrafficStats.FormatBytes(appState.TotalTrafficUsedBytes));
    }

    /// <summary>
    /// A missing or empty saved language keeps the service's current language; read failures are
    /// ignored.
    /// </summary>
    private async Task LoadLanguageAsync()
    {
        try
        {
            var appState = await _storage.LoadAppStateAsync();
            if (!string.IsNullOrEmpty(appState.Language))
            {
                _loc.SetLanguage(appState.Language);
                _selectedLanguage = _loc.CurrentLanguage;
                OnPropertyChanged(nameof(SelectedLanguage));
                ApplyLocalizedDefaults();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads the whole app state, changes the theme and saves it back; failures are ignored, so the
    /// theme may not persist.
    /// </summary>
    private async Task SaveThemeAsync(string theme)
    {
        try
        {
            var appState = await _storage.LoadAppStateAsync();
            appState.Theme = theme;
            await _storage.SaveAppStateAsync(appState);
        }
        catch
        {
        }
    }
}
