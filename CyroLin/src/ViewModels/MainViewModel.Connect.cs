/*
 * Drives one connection attempt, started by the button, the tray or auto-connect, to either a live
 * session or a shown failure, and ends sessions again. ConnectAsync checks its preconditions,
 * resets the per-attempt flags, gathers and orders node candidates, configures the xray service
 * and awaits its connect. Success is routed through HandleExternalStatusChange, so the Connected
 * texts, timers and notifications all come from one place. DisconnectAsync sets _userCancelled and
 * cancels _connectionCts, so an attempt still in flight ends in the quiet cancelled branch rather
 * than as an error. SetDisconnectedUi is the shared reset that each ending path calls.
 */
using Avalonia.Threading;
using CyroLin.Models;
using CyroLin.Services;
using CyroLin.Services.Xray;

namespace CyroLin.ViewModels;

/// <summary>
/// Connect and disconnect: licence, expiry and server are checked again at entry (the tray and
/// auto-connect call in directly); connection info comes from the master (direct, bridges, partner,
/// then the 7-day cache); candidates are ordered and handed to the xray service; a failure shows its
/// localized reason and code.
/// </summary>
public partial class MainViewModel
{
    public async Task ConnectAsync()
    {
        // A call while an attempt or session is live returns at once, so a double click or a tray
        // click during a connect does not start a second attempt.
        if (ConnectionStatus is ConnectionStatus.Connecting or ConnectionStatus.Connected or ConnectionStatus.Reconnecting)
            return;

        // Each of these checks exits before any state below is touched. ShowConnectFailure resets
        // the UI only when the status is not already Disconnected.
        if (!IsLicenseActivated || !AccessKeyValidator.IsValidKey(ConnectionConfig))
        {
            ShowConnectFailure(ConnectFailureReason.NoLicense);
            return;
        }
        if (IsSubscriptionExpired)
        {
            ShowConnectFailure(ConnectFailureReason.SubscriptionExpired);
            return;
        }
        // Captured once, so the whole attempt and its failure notification use this server even if
        // the selection changes during an await.
        var server = SelectedServer;
        if (server is null)
        {
            ShowConnectFailure(ConnectFailureReason.NoServerSelected);
            return;
        }

        // Any older token is cancelled before it is replaced, so DisconnectAsync always cancels
        // the token of the current attempt.
        _connectionCts?.Cancel();
        _connectionCts = new CancellationTokenSource();
        var ct = _connectionCts.Token;
        // Both flags are per attempt. _masterUnreachableThisConnect is read after success and
        // again when a failure is classified, so a true value left from the last attempt would
        // mislabel this one.
        _userCancelled = false;
        _masterUnreachableThisConnect = false;
        // Clears the last failure; ShowConnectError is derived from ConnectErrorText being
        // non-empty.
        ConnectErrorText = string.Empty;
        ConnectErrorCode = string.Empty;
        ConnectionStatus = ConnectionStatus.Connecting;
        StatusText = _loc["Home_StatusConnecting"];
        ConnectButtonText = _loc["Home_Connecting"];

        try
        {
            // Not awaited here, so the network check runs while app state loads and candidates are
            // fetched; ResolveNetworkStateAsync awaits it later.
            var networkProbe = _networkStatusService.CheckNowAsync(ct);
            var appState = await _storage.LoadAppStateAsync(ct);
            // usedCache is only reported in the log line below.
            var (candidates, usedCache) = await ObtainConnectionInfoAsync(appState.MasterUrl, ConnectionConfig, server.Id, null, ct);
            if (candidates.Count == 0)
                throw new ConnectFailureException(ConnectFailureReason.NoCandidates, _loc["ConnectFail_NoCandidates"]);

            // The recently failed nodes are reduced to host names before OrderCandidates ranks the
            // list against them and the last good node.
            var lastGood = await _storage.LoadLastGoodNodeAsync(ct);
            var failed = (await _storage.LoadRecentlyFailedNodesAsync(ct)).Select(f => f.Host).ToList();
            candidates = OrderCandidates(candidates, lastGood, failed);
            // Bridge and partner data are filled in on the already ordered list.
            FillBridgeFromDirectory(candidates, appState);
            await FillPartnerBypassAsync(candidates, ct);

            _xrayService.NetworkState = await ResolveNetworkStateAsync(networkProbe, ct);
            // The remembered transport is passed as a hint only when it belongs to this same
            // server; for any other server the hint is cleared to null.
            _xrayService.PreferredTransport = lastGood is not null && lastGood.ServerId == server.Id
                ? new XrayTransportHint(lastGood.Host, lastGood.Port, lastGood.Transport)
                : null;
            _xrayService.AlternateNodeProvider = CreateAlternateNodeProvider(appState, server.Id)!;
            DebugLog($"[Connect] {server.Name}: кандидатов {candidates.Count}{(usedCache ? " (из кэша)" : "")}");

            // Throws on failure, so everything after this call runs only once the xray service has
            // connected.
            await _xrayService.ConnectAsync(server, candidates, ct);

            // ResolveExitServer picks what the UI shows from the service's last connection info
            // and the selected server. Host and protocol fall back to the exit server's own fields
            // when the service has no value.
            var exit = ResolveExitServer(_xrayService.LastConnectionInfo, server);
            _connectedServer = exit;
            CurrentServerName = exit.Name;
            CurrentServerFlag = exit.CountryCode;
            CurrentIp = "IP: " + (_xrayService.LastConnectionInfo?.Host ?? exit.Host);
            CurrentProtocol = _xrayService.LastTransport?.Transport ?? exit.Protocol;
            CurrentPing = QualityLabelForPing(exit.Ping);
            // The status is still Connecting at this point, so the handler treats this as a first
            // report and starts the timer, the traffic monitor and the connected notification.
            HandleExternalStatusChange(ConnectionStatus.Connected);
            // Not awaited, so saving the good node does not hold up the UI; the method name is
            // passed as the label for FireAndForget.
            RememberLastGoodNodeAsync().FireAndForget(nameof(RememberLastGoodNodeAsync));
            // When the master was flagged unreachable during this attempt, an update check runs
            // now that the connection is up.
            if (_masterUnreachableThisConnect)
                CheckForUpdateAfterBypassConnectAsync().FireAndForget(nameof(CheckForUpdateAfterBypassConnectAsync));
        }
        catch (Exception ex) when (ct.IsCancellationRequested || _userCancelled)
        {
            // A failure after DisconnectAsync or token cancellation counts as a cancel: no error
            // text and no notification, only the disconnected UI.
            DebugLog("[Connect] отменено: " + ex.Message);
            SetDisconnectedUi();
        }
        catch (Exception ex)
        {
            DebugLog($"[Connect] не удалось: {ex}");
            // Stops a partly started xray connection; its own errors are swallowed so that the
            // first exception is the one reported.
            try { await _xrayService.DisconnectAsync(); } catch { }
            SetDisconnectedUi();
            // Reason precedence: a ConnectFailureException keeps its reason. Otherwise
            // MasterUnreachable applies only when the master was flagged for this attempt and the
            // exception matches. Everything else goes to the classifier, which is told that no
            // port was dialled or reached and no tunnel started.
            var reason = ex switch
            {
                ConnectFailureException cfe => cfe.Reason,
                _ when _masterUnreachableThisConnect && IsMasterUnreachable(ex) => ConnectFailureReason.MasterUnreachable,
                _ => ConnectFailureClassifier.Classify(ex, portDialed: false, portReachable: false, tunnelStarted: false),
            };
            // A refusal the master explained is shown in its own words.
            ShowConnectFailure(reason, ex is ConnectFailureException { Reason: ConnectFailureReason.AccessRestricted } ? ex.Message : null);
            // The notification names the server captured at entry.
            SendNotification(_loc["Notify_ErrorTitle"], string.Format(_loc["Notify_ErrorMessage"], server.Name), isError: true);
        }
    }

    public async Task DisconnectAsync()
    {
        // Set before the cancel so that a ConnectAsync still awaiting sees it in its exception
        // filter and takes the silent path.
        _userCancelled = true;
        _connectionCts?.Cancel();
        try
        {
            // Errors here are only logged; the UI is reset regardless.
            await _xrayService.DisconnectAsync();
        }
        catch (Exception ex)
        {
            DebugLog("[Disconnect] " + ex.Message);
        }
        // Read before SetDisconnectedUi clears it. It is null when no attempt had finished
        // connecting, and then no notification is sent.
        var server = _connectedServer;
        SetDisconnectedUi();
        if (server is not null)
            SendNotification(_loc["Notify_DisconnectedTitle"], string.Format(_loc["Notify_DisconnectedMessage"], server.Name));
    }

    /// <summary>
    /// Tells the master this device went offline. Called at exit and on a crash, synchronously with
    /// a short token: it needs no UI thread and never throws.
    /// </summary>
    public async Task SendDisconnectAsync(CancellationToken ct)
    {
        try
        {
            // ConfigureAwait(false) on each await keeps the continuations off the captured
            // context, so a caller blocking on this task from the UI thread does not deadlock.
            var state = await _storage.LoadAppStateAsync(ct).ConfigureAwait(false);
            // There is nothing to report without both a key and a master URL.
            if (string.IsNullOrWhiteSpace(state.AccessKey) || string.IsNullOrWhiteSpace(state.MasterUrl)) return;
            using var client = _httpClientFactory.CreateClient("Subscription");
            // TrimEnd keeps a stored URL ending in '/' from producing a double slash.
            using var request = new HttpRequestMessage(HttpMethod.Post, state.MasterUrl.TrimEnd('/') + "/api/client/disconnect")
            {
                Content = System.Net.Http.Json.JsonContent.Create(new { device_id = DeviceIdService.GetDeviceId() }),
            };
            request.Headers.Add("X-Access-Key", GetEffectiveAccessKey(state.AccessKey));
            // The response is disposed unread; its status code is not checked.
            using var _ = await client.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>Status changes the xray service reports on its own: drops, reconnects, recoveries.</summary>
    private void HandleExternalStatusChange(ConnectionStatus status)
    {
        switch (status)
        {
            case ConnectionStatus.Connected:
                // Both flags are read before the status is overwritten. wasReconnecting picks the
                // notification, and firstReport guards the one-time session setup.
                var wasReconnecting = ConnectionStatus == ConnectionStatus.Reconnecting;
                var firstReport = ConnectionStatus != ConnectionStatus.Connected;
                ConnectionStatus = ConnectionStatus.Connected;
                IsProtected = true;
                StatusText = _loc["Home_StatusConnected"];
                ConnectButtonText = _loc["Home_DisconnectVpn"];
                TrayConnectionText = _loc["Tray_Disconnect"];
                // A repeated Connected report only refreshes the texts; the timer, monitor and
                // notifications start once per session.
                if (!firstReport) return;
                // ??= keeps an existing stopwatch, so the connection time runs on through a
                // reconnect. Only SetDisconnectedUi nulls it.
                _connectionStopwatch ??= System.Diagnostics.Stopwatch.StartNew();
                // The previous stats loop is cancelled before a new token is made, so only one
                // PollConnectionTimeAsync loop runs.
                _statsCts?.Cancel();
                _statsCts = new CancellationTokenSource();
                PollConnectionTimeAsync(_statsCts.Token).FireAndForget(nameof(PollConnectionTimeAsync));
                _trafficMonitor.Start();
                if (wasReconnecting)
                    SendNotification(_loc["Notify_ReconnectedTitle"], _loc["Notify_ReconnectedMessage"]);
                else if (_connectedServer is { } server)
                    SendNotification(_loc["Notify_ConnectedTitle"], string.Format(_loc["Notify_ConnectedMessage"], server.Name));
                // Only a fresh connect asks to minimize; a recovery from Reconnecting does not.
                if (MinimizeOnConnect && !wasReconnecting) MinimizeRequested?.Invoke();
                break;
            case ConnectionStatus.Reconnecting:
                // Only a live Connected session can become Reconnecting; the report is ignored in
                // any other state.
                if (ConnectionStatus != ConnectionStatus.Connected) return;
                ConnectionStatus = ConnectionStatus.Reconnecting;
                StatusText = _loc["Home_StatusReconnecting"];
                ConnectButtonText = _loc["Home_Reconnecting"];
                SendNotification(_loc["Notify_ReconnectingTitle"], _loc["Notify_ReconnectingMessage"]);
                break;
            case ConnectionStatus.Disconnected:
                // Only a session that was up can drop; a failing connect is handled by ConnectAsync.
                if (ConnectionStatus is not (ConnectionStatus.Connected or ConnectionStatus.Reconnecting)) return;
                // Captured before the reset clears it, so the notification can name the server
                // that dropped.
                var dropped = _connectedServer;
                SetDisconnectedUi();
                if (dropped is not null)
                    SendNotification(_loc["Notify_DisconnectedTitle"], string.Format(_loc["Notify_DisconnectedMessage"], dropped.Name));
                break;
        }
    }

    /// <summary>Asks the window to go to the tray (minimize on connect).</summary>
    public event Action? MinimizeRequested;

    /// <summary>
    /// Returns every session field and text to the idle state. Cancelling _statsCts stops the time
    /// loop; the source stays in place until the next first Connected report replaces it.
    /// </summary>
    private void SetDisconnectedUi()
    {
        _statsCts?.Cancel();
        _trafficMonitor.Stop();
        _connectionStopwatch = null;
        _connectedServer = null;
        ConnectionStatus = ConnectionStatus.Disconnected;
        IsProtected = false;
        HasConnectivityWarning = false;
        ConnectionTime = "00:00:00";
        StatusText = _loc["Home_StatusDisconnected"];
        ConnectButtonText = _loc["Home_ConnectVpn"];
        TrayConnectionText = _loc["Tray_Connect"];
        CurrentIp = _loc["Home_IpDefault"];
        CurrentPing = _loc["Home_PingDefault"];
        DownloadSpeed = _loc["Home_DownloadDefault"];
        UploadSpeed = _loc["Home_UploadDefault"];
        // Writes the traffic counted so far; PersistTrafficAsync returns at once when nothing is
        // unsaved.
        PersistTrafficAsync().FireAndForget(nameof(PersistTrafficAsync));
    }

    private void ShowConnectFailure(ConnectFailureReason reason, string? message = null)
    {
        // The code comes from the reason. The text is the given message, or else the localized key
        // "ConnectFail_" plus the enum name, e.g. NoLicense reads ConnectFail_NoLicense.
        ConnectErrorCode = ConnectFailureCodes.For(reason);
        ConnectErrorText = message ?? _loc["ConnectFail_" + reason];
        // On the catch path SetDisconnectedUi has already run and the status is Disconnected, so
        // the reset is not repeated.
        if (ConnectionStatus != ConnectionStatus.Disconnected) SetDisconnectedUi();
    }
}
