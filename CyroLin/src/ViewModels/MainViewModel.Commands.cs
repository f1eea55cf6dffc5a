using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyroLin.Models;
using CyroLin.Services;
using System.Net.Sockets;
using System.Threading;

namespace CyroLin.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    // Connection timer + status watchdog. Runs while a session is alive and
    // keeps the dashboard's ConnectionTime label in sync with the session.
    //
    // When the service reports Disconnected for three consecutive polls while
    // the UI still shows Connected, the UI is forced back to Disconnected and
    // the loop ends.
    //
    // The timer also owns the per-minute server re-ping that keeps the
    // dashboard's quality label live. The connected-server probe runs on a
    // detached measurement copy of the server.
    private async Task PollConnectionTimeAsync(CancellationToken ct)
    {
        try
        {
            var disconnectChecks = 0;
            // TickCount64 is monotonic, so changes to the wall clock cannot skip or repeat the
            // once-a-minute re-ping.
            long lastPingRefreshTicks = Environment.TickCount64;
            while (!ct.IsCancellationRequested)
            {
                // Adaptive cadence: short while active, long while the app is
                // hidden to the tray. The watchdog still runs while paused.
                var paused = _backgroundPaused;
                var intervalMs = paused ? 5000 : 1000;
                await Task.Delay(intervalMs, ct);
                if (_connectionStopwatch is not null)
                {
                    // Hours keep counting past one day instead of wrapping back to 00.
                    var elapsed = _connectionStopwatch.Elapsed;
                    ConnectionTime = $"{(int)elapsed.TotalHours:00}:{elapsed:mm\\:ss}";
                }

                // Re-measure the connected server once a minute so the
                // dashboard's quality label tracks RTT drift.
                // Probe a small copy of the server with a single ping target
                // so the measurement stays short and yields one ping value.
                if (!paused &&
                    Environment.TickCount64 - lastPingRefreshTicks >= 60_000)
                {
                    var connServer = _connectedServer;
                    if (connServer is not null && _xrayService.IsConnected)
                    {
                        // The refresh timestamp moves before the probe runs, so a failing or slow
                        // probe is retried a minute later instead of on every tick.
                        lastPingRefreshTicks = Environment.TickCount64;
                        try
                        {
                            // A server without ping targets falls back to its own host and port,
                            // so the probe always has exactly one target.
                            var probeTarget = connServer.PingTargets.Count > 0
                                ? connServer.PingTargets[0]
                                : new PingTarget { Host = connServer.Host, Port = connServer.Port };
                            var probe = new ServerInfo
                            {
                                Host = probeTarget.Host,
                                Port = probeTarget.Port,
                                PingTargets = { probeTarget },
                            };
                            // The probe is a separate ServerInfo, so the measurement writes its
                            // ping there and connServer keeps its old value until the result is
                            // accepted below.
                            await _pingService.MeasureAllServersAsync(new List<ServerInfo> { probe }, ct);
                            // Only update when the measurement landed AND we
                            // are still connected.
                            if (probe.Ping is > 0
                                && ConnectionStatus == ConnectionStatus.Connected)
                            {
                                // Mutate the long-lived server in place so the
                                // SelectedServer reference still tracks the
                                // tunnel, then refresh the visible CurrentPing.
                                connServer.Ping = probe.Ping;
                                // A probe that yields no ping (null or zero) leaves both the
                                // stored ping and the label as they were.
                                CurrentPing = QualityLabelForPing(probe.Ping);
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch { /* silent — transient network blip */ }
                    }
                }

                if (_xrayService.IsConnected)
                {
                    disconnectChecks = 0;
                    continue;
                }

                // XrayService has been Disconnected for a few consecutive polls
                // while the UI still reports Connected.
                disconnectChecks++;
                // The watchdog fires only after three consecutive failed polls and only while the
                // UI still shows Connected; any poll that sees the service connected resets the
                // count to zero. At 1 s polls that is about 3 s, at 5 s polls while paused about
                // 15 s.
                if (disconnectChecks < 3 || ConnectionStatus != ConnectionStatus.Connected)
                    continue;

                DebugLog($"[PollTimer] Detected stale Connected UI state (service disconnected for {disconnectChecks}s)");
                // The status is re-checked on the UI thread because a connect could land between
                // this poll and the posted callback; without the re-check a fresh session could be
                // torn down in the UI.
                Dispatcher.UIThread.Post(() =>
                {
                    if (ConnectionStatus == ConnectionStatus.Connected && !_xrayService.IsConnected)
                        HandleExternalStatusChange(ConnectionStatus.Disconnected);
                });
                // The loop ends after the forced Disconnected, so a new session has to start a new
                // poll.
                return;
            }
        }
        catch (OperationCanceledException) { }
    }

        /// <summary>
    /// Вызывается MainWindow сразу при запуске, если ОС стартовала приложение
    /// автоматически (реестр HKCU Run с аргументом --autostart).
    /// Устанавливает флаг, который обработает CompleteStartupAsync после
    /// завершения полоски загрузки.
    /// </summary>
    public void NotifyAutoStartLaunch()
    {
        _pendingAutoConnect = true;
    }

    // ── MVVM Commands ──

    [RelayCommand]
    private async Task SelectServerAsync(ServerInfo? server)
    {
        // A null command parameter does nothing.
        if (server == null) return;

        // Switching while a session is active or starting asks for confirmation
        // and drops the current connection first.
        if (ConnectionStatus == ConnectionStatus.Connected || ConnectionStatus == ConnectionStatus.Connecting)
        {
            // With no confirm host the switch goes ahead without asking; a refusal keeps the
            // current session untouched.
            if (ShowConfirmDialog is not null &&
                !await ShowConfirmDialog(_loc["Dialog_SwitchServerTitle"], _loc["Dialog_SwitchServerMessage"]))
                return;
            await DisconnectAsync();
        }

        SelectedServer = server;
        CurrentServerName = server.Name;
        CurrentServerFlag = server.CountryCode;
        CurrentProtocol = server.Protocol;
        SelectedTabIndex = 0;
        // The choice is saved after the UI has switched, so a failed save never undoes the
        // selection.
        await SaveSelectedServerAsync(server.Id);
    }

    private async Task SaveSelectedServerAsync(string serverId)
    {
        try
        {
            var state = await _storage.LoadAppStateAsync();
            state.LastServerId = serverId;
            await _storage.SaveAppStateAsync(state);
        }
        catch { }
    }

    /// <summary>
    /// Restore the last user-selected server after Servers list is populated.
    /// Called after LoadSavedServersAsync/RefreshServersFromSubscriptionAsync.
    /// </summary>
    private async Task RestoreSelectedServerAsync()
    {
        try
        {
            var state = await _storage.LoadAppStateAsync();
            // An unknown or removed server id leaves the current selection as it is.
            if (!string.IsNullOrEmpty(state.LastServerId) && Servers.Count > 0)
            {
                var restored = Servers.FirstOrDefault(s => s.Id == state.LastServerId);
                if (restored != null)
                {
                    SelectedServer = restored;
                    CurrentServerName = restored.Name;
                    CurrentServerFlag = restored.CountryCode;
                    CurrentProtocol = restored.Protocol;
                }
            }
        }
        catch { }
    }

    [RelayCommand]
    private void ToggleFavorite(ServerInfo? server)
    {
        if (server == null) return;
        server.IsFavorite = !server.IsFavorite;
        // The filtered list is rebuilt so a favorites filter reflects the change at once.
        FilterServers();
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        OpenUrl("https://vpn-service.example");
    }

    private void OpenUrl(string url)
    {
        // On mobile without a handler, this falls through to the desktop Process.Start path.
        if (!IsDesktopPlatform && OpenUrlHandler is not null)
        {
            // Mobile — просим View открыть URL через native intent (Android ACTION_VIEW / iOS UIApplication.OpenUrl).
            OpenUrlHandler(url);
            return;
        }

        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", url);
            }
            else
            {
                // Fallback for any unknown desktop platform (FreeBSD, etc.).
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }
        catch { }
    }

    /// <summary>
    /// Applies a key value pasted by the View after checking that it is
    /// present and valid.
    /// </summary>
    public async Task ApplyPastedLicenseKeyAsync(string? pasted)
    {
        if (string.IsNullOrWhiteSpace(pasted))
        {
            if (ShowMessageDialog is not null)
                await ShowMessageDialog(_loc["License_ValidationErrorTitle"], _loc["Onboarding_ClipboardEmpty"]);
            return;
        }
        if (!AccessKeyValidator.IsValidKey(pasted))
        {
            if (ShowMessageDialog is not null)
                await ShowMessageDialog(_loc["License_ValidationErrorTitle"], _loc["Onboarding_KeyInvalid"]);
            return;
        }
        // The check above runs on the raw text while the stored value is trimmed.
        LicenseKeyInput = pasted.Trim();
    }

    [RelayCommand]
    private void OpenRenewDialog()
    {
        if (!ShowRenewLink)
            return;

        IsRenewDialogOpen = true;
    }

    [RelayCommand]
    private void CloseRenewDialog()
    {
        IsRenewDialogOpen = false;
    }

    [RelayCommand]
    private void OpenRenewSite()
    {
        IsRenewDialogOpen = false;
        var url = "https://vpn-service.example/?renew=1";
        // Only non-blank values are appended, each URL-escaped so the query string stays well
        // formed.
        if (!string.IsNullOrWhiteSpace(_renewEmail))
            url += "&email=" + Uri.EscapeDataString(_renewEmail!);
        if (!string.IsNullOrWhiteSpace(_renewSubId))
            url += "&sub=" + Uri.EscapeDataString(_renewSubId!);

        // Anchor to the pricing section so the visitor lands directly
        // on the plan picker instead of the hero.
        url += "#pricing";
        OpenUrl(url);
    }

    [RelayCommand]
    private void OpenRenewBot()
    {
        IsRenewDialogOpen = false;
        // Without a subscription id the bot gets the bare renew payload.
        OpenUrl(string.IsNullOrWhiteSpace(_renewSubId)
            ? "https://t.me/example_renew_bot?start=renew"
            : $"https://t.me/example_renew_bot?start=renew_{Uri.EscapeDataString(_renewSubId!)}");
    }

    public void SendNotification(string title, string message, bool isError = false)
    {
        // Respect ShowNotifications toggle
        if (!ShowNotifications)
            return;

        // Errors ("Не удалось подключиться", page "Что-то пошло не так", ошибка загрузки)
        // показываются сразу — задержка 600 мс только маскировала сам факт сбоя и затягивала
        // переход на error-страницу. Предыдущий debounced success-таймер всё ещё нужно отменить,
        // чтобы он не выстрелил после прихода ошибки.
        if (isError)
        {
            // Cancelling the pending success notification stops it from popping up after the
            // error.
            _notificationDebounceCts?.Cancel();
            _notificationService.ShowNotification(title, message);
            return;
        }

        // Each success notification cancels the one before it, so within a 600 ms burst only the
        // last one is shown.
        _notificationDebounceCts?.Cancel();
        // The token is captured locally, so the delayed task still sees its own source after the
        // field has been replaced.
        var cts = _notificationDebounceCts = new CancellationTokenSource();

        // Fire-and-forget debounced success notification
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(600, cts.Token);
                _notificationService.ShowNotification(title, message);
            }
            catch (OperationCanceledException) { }
        });
    }

    [RelayCommand]
    private void NavigateToTab(string tabIndex)
    {
        // A non-numeric tab parameter is ignored.
        if (int.TryParse(tabIndex, out var index))
        {
            SelectedTabIndex = index;
        }
    }

    // ── Background update watcher ──────────────────────────────────────
    // First check 3 min after start. Backoff after failed checks:
    // 3 → 10 → 30 min, then UpdateWatchInterval. Stops once an update
    // is available.
    private async Task WatchForUpdatesAsync(CancellationToken ct)
    {
        TimeSpan[] retryBackoff =
        {
            TimeSpan.FromMinutes(3),
            TimeSpan.FromMinutes(10),
            TimeSpan.FromMinutes(30),
        };
        var consecutiveFailures = 0;
        var wait = TimeSpan.FromMinutes(3);

        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(wait, ct); }
            catch (OperationCanceledException) { break; }

            // An update found by another path, such as the startup check, the manual check or the
            // post-bypass check, also stops this watcher.
            if (IsUpdateAvailable) break;

            // 3a. Skip API calls while offline.
            if (NetworkStatus == NetworkStatus.Offline)
            {
                // Offline ticks don't count as failures; the loop waits the shortest backoff and
                // tries again without touching the counter.
                wait = retryBackoff[0];
                continue;
            }

            // 3b. Check updates. Route through the Detailed API so we know
            // whether the latest.json was truly unreachable (Unavailable),
            // vs. an unchanged-304 / cooldown-return (NoUpdate).
            var result = await _updateService.CheckForUpdateDetailedAsync();
            switch (result.Status)
            {
                case UpdateCheckStatus.NoUpdate:
                    consecutiveFailures = 0;
                    wait = UpdateWatchInterval;
                    break;
                case UpdateCheckStatus.UpdateAvailable:
                    // The return leaves the loop for good; the watcher is not restarted from here
                    // once an update has been found.
                    _pendingUpdate = result.Update!;
                    Dispatcher.UIThread.Post(() => IsUpdateAvailable = true);
                    DebugLog($"[Update] Фоновая проверка: доступна версия {result.Update!.LatestVersion} — показываю кнопку «Обновить».");
                    return;
                default: // Unavailable
                    consecutiveFailures++;
                    // The failure counter indexes the backoff table: failures 1, 2 and 3 wait 3,
                    // 10 and 30 minutes, and failure 4 onward waits UpdateWatchInterval. The
                    // counter resets only on NoUpdate.
                    wait = consecutiveFailures <= retryBackoff.Length
                        ? retryBackoff[consecutiveFailures - 1]
                        : UpdateWatchInterval;
                    DebugLog($"[Update] Фоновая проверка не удалась ({result.Error}) — " +
                             $"повтор через {wait.TotalMinutes:F0} мин " +
                             $"(подряд неудач: {consecutiveFailures}).");
                    break;
            }
        }
    }

    /// <summary>
    /// One-shot update check, fired ~5 s after a bypass handshake succeeded.
    /// The update feed may be reachable through the bypass path even if it
    /// was not reachable at app startup.
    /// </summary>
    private async Task CheckForUpdateAfterBypassConnectAsync()
    {
        try
        {
            // The short delay lets the bypass tunnel settle before the check; any failure is only
            // logged.
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (IsUpdateAvailable) return;
            var result = await _updateService.CheckForUpdateDetailedAsync();
            if (result.Status == UpdateCheckStatus.UpdateAvailable)
            {
                _pendingUpdate = result.Update!;
                Dispatcher.UIThread.Post(() => IsUpdateAvailable = true);
                DebugLog($"[Update] После подключения обходом: доступна версия {result.Update!.LatestVersion} — показываю кнопку «Обновить».");
            }
        }
        catch (Exception ex)
        {
            DebugLog($"[Update] Проверка после подключения обходом не удалась: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private async Task CheckForUpdateOnStartupAsync()
    {
        try
        {
            var update = await _updateService.CheckForUpdateAsync();
            if (update is null)
            {
                return;
            }

            _pendingUpdate = update;
            Dispatcher.UIThread.Post(() => IsUpdateAvailable = true);

            // The available flag is set before the mandatory branch, so the update button stays
            // visible if the install fails or the dialog is closed.
            if (_updateService.IsMandatoryUpdate(update))
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    IsUpdateAvailable = true;
                    if (ShowMandatoryUpdateDialog is not null)
                    {
                        await ShowMandatoryUpdateDialog(
                            _loc["Update_MandatoryTitle"],
                            string.Format(_loc["Update_MandatoryMessage"], update.LatestVersion));
                    }
                    // A mandatory update starts downloading right after the dialog closes; the
                    // user is never asked to confirm.
                    await DownloadAndInstallUpdateAsync(update);
                });
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                SendNotification(
                    _loc["Update_AvailableTitle"],
                    string.Format(_loc["Update_NotifyNewVersion"], update.LatestVersion),
                    isError: false);
            });
        }
        catch (Exception ex)
        {
            DebugLog($"[Update] Стартовая проверка не удалась: {ex.GetType().Name}: {ex.Message}");
        }
    }
    [RelayCommand]
    private async Task CheckForUpdateAsync()
    {
        // Checking is blocked while a check or download is running, so only one dialog flow runs
        // at a time.
        if (IsCheckingForUpdate || IsUpdateDownloading) return;

        IsCheckingForUpdate = true;
        UpdateStatusText = _loc["Update_Checking"];
        try
        {
            var update = await _updateService.CheckForUpdateAsync();
            if (update is null)
            {
                UpdateStatusText = _loc["Update_NoUpdates"];
                if (ShowMessageDialog is not null)
                {
                    await ShowMessageDialog(
                        _loc["Update_NoUpdates"],
                        _loc["Update_NoUpdatesMessage"]);
                }
                return;
            }

            _pendingUpdate = update;
            IsUpdateAvailable = true;
            UpdateStatusText = string.Format(_loc["Update_NotifyNewVersion"], update.LatestVersion);
            await PromptAndInstallUpdateAsync(update);
        }
        catch
        {
            UpdateStatusText = string.Empty;
            if (ShowMessageDialog is not null)
            {
                await ShowMessageDialog(
                    _loc["Update_ErrorTitle"],
                    _loc["Update_ErrorMessage"]);
            }
        }
        finally
        {
            IsCheckingForUpdate = false;
        }
    }

    [RelayCommand]
    private async Task UpdateNowAsync()
    {
        if (IsUpdateDownloading) return;
        try
        {
            // A cached pending update is used without checking again; only when none is cached
            // does the service get queried.
            UpdateInfo? update = _pendingUpdate ?? await _updateService.CheckForUpdateAsync();
            if (update is null)
            {
                // The button is hidden only when a fresh check finds nothing.
                IsUpdateAvailable = false;
                _pendingUpdate = null;
                return;
            }

            _pendingUpdate = update;
            IsUpdateAvailable = true;
            await PromptAndInstallUpdateAsync(update);
        }
        catch
        {
            if (ShowMessageDialog is not null)
            {
                await ShowMessageDialog(
                    _loc["Update_ErrorTitle"],
                    _loc["Update_ErrorMessage"]);
            }
        }
    }

    private async Task PromptAndInstallUpdateAsync(UpdateInfo update)
    {
        // Without a confirm host the method does nothing, even for a mandatory update.
        if (ShowConfirmDialog is null)
        {
            return; // no UI host — bail without flipping IsUpdateAvailable
        }

        var isMandatory = _updateService.IsMandatoryUpdate(update);
        var title = isMandatory ? _loc["Update_MandatoryTitle"] : _loc["Update_AvailableTitle"];
        var message = isMandatory
            ? string.Format(_loc["Update_MandatoryMessage"], update.LatestVersion)
            : string.Format(_loc["Update_AvailableMessage"], update.LatestVersion);

        // A mandatory update with no mandatory-dialog host falls through to the ordinary confirm
        // dialog and can be declined there.
        if (isMandatory && ShowMandatoryUpdateDialog is not null)
        {
            await ShowMandatoryUpdateDialog(title, message);
            await DownloadAndInstallUpdateAsync(update);
        }
        else if (await ShowConfirmDialog(title, message))
        {
            await DownloadAndInstallUpdateAsync(update);
        }
        // Declined: IsUpdateAvailable stays true for a re-try.
    }

    [RelayCommand]
    private async Task CopyDiagnosticReportIdAsync()
    {
        if (string.IsNullOrEmpty(DiagnosticLogReportId)) return;
        await (CopyToClipboard?.Invoke(DiagnosticLogReportId) ?? Task.CompletedTask);
        DiagnosticLogStatusText = _loc["DiagnosticLog_IdCopied"];
        // After 1.5 s the status goes back to "Sent"; the delay blocks no other command.
        await Task.Delay(1500);
        DiagnosticLogStatusText = _loc["DiagnosticLog_Sent"];
    }

    [RelayCommand]
    private async Task SendDiagnosticLogsAsync()
    {
        if (IsSendingDiagnosticLogs) return;
        IsSendingDiagnosticLogs = true;
        DiagnosticLogReportId = string.Empty;
        DiagnosticLogStatusText = _loc["DiagnosticLog_Collecting"];

        try
        {
            var bundle = await _diagnosticLogService.CreateBundleAsync();
            if (bundle is null)
            {
                DiagnosticLogStatusText = _loc["DiagnosticLog_NoLogs"];
                return;
            }

            // The bundle is disposed when the method exits, so every early return and exception
            // below releases it too.
            await using var _ = bundle;

            DiagnosticLogStatusText = _loc["DiagnosticLog_Sending"];

            var appState = await _storage.LoadAppStateAsync();
            // With no stored access key nothing is sent; the bundle is still disposed on the way
            // out.
            if (string.IsNullOrWhiteSpace(appState.AccessKey))
            {
                DiagnosticLogStatusText = _loc["DiagnosticLog_NoKey"];
                return;
            }

            // The key header and 60 s timeout go on this client alone, and the client is disposed
            // when the method exits.
            var key = GetEffectiveAccessKey(appState.AccessKey);
            using var client = _httpClientFactory.CreateClient("Subscription");
            client.DefaultRequestHeaders.Add("X-Access-Key", key);
            client.Timeout = TimeSpan.FromSeconds(60);

            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(DeviceIdService.GetDeviceId()), "device_hash");
            form.Add(new StringContent(GetPlatformDeviceName()), "device_name");
            form.Add(new StringContent(_updateService.CurrentVersion.ToString(3)), "app_version");
            form.Add(new StringContent(ConnectionStatus.ToString()), "connection_status");

            // The whole archive is read into memory before upload.
            var fileBytes = new ByteArrayContent(await File.ReadAllBytesAsync(bundle.FilePath));
            fileBytes.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            form.Add(fileBytes, "archive", bundle.FileName);

            // A trailing slash on the master URL is stripped, so the path never gets a double
            // slash.
            var url = appState.MasterUrl.TrimEnd('/') + "/api/client/upload-log";
            var response = await client.PostAsync(url, form);
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                var reportId = ParseReportId(body);
                DiagnosticLogReportId = reportId;
                DiagnosticLogStatusText = _loc["DiagnosticLog_Sent"];
                DebugLog($"[DiagLog] Uploaded OK. report_id={reportId}, size={bundle.SizeBytes}");
            }
            else
            {
                DiagnosticLogStatusText = string.Format(_loc["DiagnosticLog_Error"], (int)response.StatusCode);
                DebugLog($"[DiagLog] Upload failed: HTTP {(int)response.StatusCode} — {body}");
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogStatusText = string.Format(_loc["DiagnosticLog_Error"], ex.Message);
            DebugLog($"[DiagLog] Exception: {ex}");
        }
        finally
        {
            IsSendingDiagnosticLogs = false;
        }
    }

    /// <summary>
    /// Translates a measured ping (milliseconds) into the localized
    /// quality label shown on the dashboard.
    /// </summary>
    private string QualityLabelForPing(int? ping) => ping switch
    {
        <= 0 or null => _loc["Home_Quality_Unknown"],
        <= 60 => _loc["Home_Quality_Excellent"],
        <= 120 => _loc["Home_Quality_Good"],
        <= 200 => _loc["Home_Quality_Medium"],
        _ => _loc["Home_Quality_Weak"],
    };

    private async Task DownloadAndInstallUpdateAsync(UpdateInfo update)
    {
        IsUpdateDownloading = true;
        IsUpdateProgressIndeterminate = false;
        UpdateDownloadProgress = 0;
        UpdateStatusText = string.Format(_loc["Update_Downloading"], 0);

        try
        {
            // The progress callback can run off the UI thread, so every property write goes
            // through a posted dispatch.
            await _updateService.DownloadAndInstallAsync(update, progress =>
            {
                // AvaloniaProperty must be set on UI thread.
                Dispatcher.UIThread.Post(() =>
                {
                    UpdateDownloadProgress = progress;
                    UpdateStatusText = progress < 100
                        ? string.Format(_loc["Update_Downloading"], progress)
                        : _loc["Update_Installing"];
                });
            });
        }
        catch (Exception ex)
        {
            DebugLog($"[Update] DownloadAndInstall failed: {ex.GetType().Name}: {ex.Message}");
            // The download state is reset only on failure; after a successful install
            // IsUpdateDownloading stays true.
            IsUpdateDownloading = false;
            IsUpdateProgressIndeterminate = false;
            UpdateDownloadProgress = 0;
            UpdateStatusText = string.Empty;
            if (ShowMessageDialog is not null)
            {
                await ShowMessageDialog(
                    _loc["Update_ErrorTitle"],
                    _loc["Update_ErrorMessage"]);
            }
        }
    }

    [RelayCommand]
    private async Task LoadConfigAsync()
    {
        var newKey = AccessKeyValidator.Normalize(LicenseKeyInput ?? string.Empty);
        if (string.IsNullOrWhiteSpace(newKey))
            return;
        if (!AccessKeyValidator.IsValidKey(newKey))
        {
            IsLicenseActivated = false;
            if (ShowMessageDialog is not null)
                await ShowMessageDialog(_loc["License_ValidationErrorTitle"], _loc["License_InvalidKey"]);
            return;
        }

        var existingKey = await _storage.LoadActivationKeyAsync();
        // Keys are compared after normalization, so the stored key entered again with different
        // formatting still counts as already used.
        if (!string.IsNullOrWhiteSpace(existingKey) && string.Equals(newKey, AccessKeyValidator.Normalize(existingKey), StringComparison.Ordinal))
        {
            if (ShowMessageDialog is not null)
                await ShowMessageDialog(_loc["License_ValidationErrorTitle"], _loc["License_AlreadyUsed"]);
            return;
        }

        try
        {
            var subscription = await _accountService.ActivateSubscriptionAsync(newKey);
            // The config and subscription UI are updated before the expiry check, so an expired
            // key is still stored and shown while IsLicenseActivated stays false.
            ConnectionConfig = newKey;
            IsLicenseKeyValidated = false;
            UpdateSubscriptionUi(subscription);
        }
        catch (Exception ex)
        {
            IsLicenseActivated = false;
            if (ShowMessageDialog is not null)
                await ShowMessageDialog(_loc["License_ValidationErrorTitle"], ex.Message);
            return;
        }

        // If subscription is already expired, show a specific message and do NOT proceed with normal flow.
        if (IsSubscriptionExpired)
        {
            IsLicenseActivated = false;
            if (ShowMessageDialog is not null)
                await ShowMessageDialog(_loc["License_ValidationErrorTitle"], _loc["License_EnteredKeyExpired"]);
            return;
        }

        IsLicenseActivated = true;
        IsLicenseKeyValidated = false;
        OnPropertyChanged(nameof(IsConnectEnabled));

        // Полоска уже прошла в 100% — при проверке ключа переопределять её не нужно,
        // иначе после ввода ключа выглядело бы как неостановившийся скан.
        if (!IsStartupInitializationComplete)
            IsStartupInitializationComplete = true;

        // Re-apply the UI language for the current locale. Without this the statuses and server flags can stay
        // in their placeholder values until another navigation triggers a
        // refresh somewhere else.
        RefreshLocalizedTexts();

        // Серверы подтягиваем в фоне, не дожидаясь ответа: сразу показываем успех.
        // Ошибка не пробрасывается наружу — fire-and-forget с логированием при ошибке.
        LoadServersFromSubscriptionAsync(forceSync: true, silent: false).FireAndForget(nameof(LoadServersFromSubscriptionAsync));

        if (ShowMessageDialog is not null)
            await ShowMessageDialog(_loc["License_SuccessTitle"], _loc["License_Congrats"]);
    }

    /// <summary>
    /// Builds the alternate-node provider closure handed to XrayService.
    /// Each invocation records the dead hosts, obtains fresh candidates and
    /// returns the first one whose host has not failed yet.
    /// </summary>
    private Func<IReadOnlyCollection<string>, CancellationToken, Task<ServerConnectionInfo?>> CreateAlternateNodeProvider(
        AppState appState,
        string serverId)
    {
        return async (deadHosts, ct) =>
        {
            // Recording dead hosts is not awaited, so a slow or failing write never holds up the
            // failover.
            if (deadHosts.Count > 0)
                _ = _storage.RecordFailedNodesAsync(deadHosts.ToList());

            if (string.IsNullOrEmpty(appState.AccessKey))
                return null;

            var (fresh, unavailable) = await ObtainConnectionInfoAsync(
                appState.MasterUrl, appState.AccessKey, serverId, deadHosts, ct);
            // A null result tells the caller there is no alternate node, both when no key is
            // stored and when the service reports the server unavailable.
            if (unavailable)
                return null;

            // EPIC_NODES_POOL: на ретрае лениво добавляем bridge / partner
            // bypass — список мог быть из кеша без bridge.
            FillBridgeFromDirectory(fresh, appState);
            await FillPartnerBypassAsync(fresh, ct);

            // Skip any candidate whose host already failed this session,
            // so a dead node cannot resurface on every retry.
            return fresh.FirstOrDefault(c =>
                !string.IsNullOrEmpty(c.Host) &&
                !deadHosts.Contains(c.Host, StringComparer.OrdinalIgnoreCase));
        };
    }

    private async Task<List<ServerConnectionInfo>> FetchConnectionInfoAsync(
        string masterUrl, string accessKey, string? serverId, CancellationToken ct,
        IReadOnlyCollection<string>? excludeHosts = null)
    {
        var effectiveKey = GetEffectiveAccessKey(accessKey, logSubUrl: true);
        // Keys longer than 12 characters are logged as their first 7 and last 4 characters;
        // shorter keys are fully masked. A 20-character key becomes "abcdefg…wxyz".
        var keyShort = effectiveKey.Length > 12 ? effectiveKey[..7] + "…" + effectiveKey[^4..] : "****";
        DebugLog($"[Connect] masterUrl={masterUrl}, effectiveKey={keyShort}, serverId={serverId}, exclude={excludeHosts?.Count ?? 0}");

        using var client = _httpClientFactory.CreateClient("Subscription");
        return await FetchConnectionInfoWithClientAsync(
            client, effectiveKey, masterUrl, serverId, ct, excludeHosts, needPartner: false);
    }
}
