/*
 * Holds MainViewModel's hand-written bindable properties and the hooks that react when other
 * properties change. Each setter stores its value through SetProperty, which returns true and
 * raises PropertyChanged only when the value actually differs. Some setters then announce a
 * derived property or run a follow-up. The hooks re-announce computed flags such as
 * IsConnectEnabled, refilter the server list, start background refreshes on tab switches, and push
 * network options into _xrayService. Settings hooks skip saving while _isLoadingSettings is set,
 * so values applied during a load are not written straight back.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CyroLin.Models;
using CyroLin.Services;
using CyroLin.Views;

namespace CyroLin.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    public double LicenseRemainingFraction
    {
        get => _licenseRemainingFraction;
        set => SetProperty(ref _licenseRemainingFraction, value);
    }

    public string LicenseExpiresText
    {
        get => _licenseExpiresText;
        set => SetProperty(ref _licenseExpiresText, value);
    }

    public bool ShowReferral
    {
        get => _showReferral;
        set => SetProperty(ref _showReferral, value);
    }

    public string ReferralLink
    {
        get => _referralLink;
        set => SetProperty(ref _referralLink, value);
    }

    public string ReferralHelpText
    {
        get => _referralHelpText;
        set => SetProperty(ref _referralHelpText, value);
    }

    public bool IsDeviceLimitExceeded
    {
        get => _isDeviceLimitExceeded;
        set => SetProperty(ref _isDeviceLimitExceeded, value);
    }

    public bool IsCheckingForUpdate
    {
        get => _isCheckingForUpdate;
        set => SetProperty(ref _isCheckingForUpdate, value);
    }

    /// <summary>
    /// ShowLatestVersion is re-announced only when SetProperty reports a real change, so assigning
    /// the same value twice raises nothing for either property.
    /// </summary>
    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        set
        {
            if (SetProperty(ref _isUpdateAvailable, value))
            {
                OnPropertyChanged(nameof(ShowLatestVersion));
            }
        }
    }

    public bool IsMandatoryUpdatePending
    {
        get => _isMandatoryUpdatePending;
        set => SetProperty(ref _isMandatoryUpdatePending, value);
    }

    public bool IsUpdateDownloading
    {
        get => _isUpdateDownloading;
        set => SetProperty(ref _isUpdateDownloading, value);
    }

    public bool IsUpdateProgressIndeterminate
    {
        get => _isUpdateProgressIndeterminate;
        set => SetProperty(ref _isUpdateProgressIndeterminate, value);
    }

    public int UpdateDownloadProgress
    {
        get => _updateDownloadProgress;
        set => SetProperty(ref _updateDownloadProgress, value);
    }

    public string UpdateStatusText
    {
        get => _updateStatusText;
        set => SetProperty(ref _updateStatusText, value);
    }

    public string CurrentVersionText
    {
        get => _currentVersionText;
        set => SetProperty(ref _currentVersionText, value);
    }

    public bool IsSendingDiagnosticLogs
    {
        get => _isSendingDiagnosticLogs;
        set => SetProperty(ref _isSendingDiagnosticLogs, value);
    }

    public string DiagnosticLogStatusText
    {
        get => _diagnosticLogStatusText;
        set => SetProperty(ref _diagnosticLogStatusText, value);
    }

    public string TrayConnectionText
    {
        get => _trayConnectionText;
        set => SetProperty(ref _trayConnectionText, value);
    }

    /// <summary>
    /// The language is applied and saved only on an actual change, so re-selecting the current
    /// language triggers no second save.
    /// </summary>
    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (SetProperty(ref _selectedLanguage, value))
                OnSelectedLanguageChanged(value);
        }
    }

    /// <summary>
    /// Demo mode returns before any network work starts. The Servers refresh needs ServersLoaded
    /// true and IsLoadingServers false, so it never overlaps a running load or replaces the first
    /// load. Both refreshes are launched without being awaited.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        if (DebugHooks.IsDemo) return;

        // Switching to the Servers tab triggers a background refresh once the list
        // has been loaded and no load is running.
        if (value == 1 && !IsLoadingServers && ServersLoaded)
            LoadServersFromSubscriptionAsync(false, true).FireAndForget("LoadServersFromSubscriptionAsync");

        // Refresh the subscription status when switching to the License tab
        if (value == 3)
            RefreshSubscriptionStatusAsync(default).FireAndForget("RefreshSubscriptionStatusAsync");
    }

    /// <summary>
    /// Startup completion feeds several computed tab and control flags, so each one is re-announced
    /// here and bindings re-read it.
    /// </summary>
    partial void OnIsStartupInitializationCompleteChanged(bool value)
    {
        OnPropertyChanged(nameof(AreStartupRestrictedTabsLocked));
        OnPropertyChanged(nameof(IsServerTabEnabled));
        OnPropertyChanged(nameof(IsLicenseTabEnabled));
        OnPropertyChanged(nameof(IsConnectEnabled));
        OnPropertyChanged(nameof(IsServerSelectionEnabled));
    }

    partial void OnServersLoadedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsServerTabEnabled));
        OnPropertyChanged(nameof(IsServerSelectionEnabled));
    }

    /// <summary>
    /// Only IsConnectEnabled reads activation among the flags raised here, so it alone is
    /// re-announced.
    /// </summary>
    partial void OnIsLicenseActivatedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsConnectEnabled));
    }

    /// <summary>
    /// A change to either the search text or the filter index reruns FilterServers, so the visible
    /// list always reflects both inputs.
    /// </summary>
    partial void OnServerSearchTextChanged(string value) => FilterServers();
    partial void OnServerFilterIndexChanged(int value) => FilterServers();

    /// <summary>
    /// Only assigning a new collection reaches this hook, not adding or removing items in the
    /// existing one. It re-announces the tab flag and then calls UpdateServersNetworkState for the
    /// new list.
    /// </summary>
    partial void OnServersChanged(ObservableCollection<ServerInfo> value)
    {
        OnPropertyChanged(nameof(IsServerTabEnabled));
        UpdateServersNetworkState();
    }

    /// <summary>
    /// A new selection can change whether Connect is enabled, and SyncServerSelectionMarks moves
    /// the selection mark to the new entry.
    /// </summary>
    partial void OnSelectedServerChanged(ServerInfo? value)
    {
        OnPropertyChanged(nameof(IsConnectEnabled));
        SyncServerSelectionMarks();
    }

    /// <summary>
    /// While settings are being loaded into these properties, the hook returns without acting, so
    /// loaded values are not pushed back out. SetAutoStart runs inside Task.Run, off the calling
    /// thread.
    /// </summary>
    partial void OnStartWithSystemChanged(bool value)
    {
        if (_isLoadingSettings) return;
        Task.Run(() => _autoStartService.SetAutoStart(value)).FireAndForget("SetAutoStart");
    }

    partial void OnConnectOnStartChanged(bool value)
    {
        if (_isLoadingSettings) return;
        SaveConnectOnStartAsync(value).FireAndForget("SaveConnectOnStartAsync");
    }

    // Mirrors the access key into the UI-facing input field.
    partial void OnConnectionConfigChanged(string value) => LicenseKeyInput = value;

    // the Activate button depends on: input is a well-shaped key AND differs from the
    // currently-activated one (you can't "activate" the key you're already using).
    partial void OnLicenseKeyInputChanged(string value) =>
        IsLicenseKeyValidated = !string.IsNullOrWhiteSpace(value)
                                && AccessKeyValidator.IsValidKey(value)
                                && !string.Equals(AccessKeyValidator.Normalize(value),
                                                  AccessKeyValidator.Normalize(ConnectionConfig),
                                                  StringComparison.Ordinal);

    /// <summary>
    /// The lambda sets only the ShowNotifications field on the settings object handed to
    /// SaveSettingAsync; the next two hooks follow the same pattern for their own fields.
    /// </summary>
    partial void OnShowNotificationsChanged(bool value)
    {
        if (_isLoadingSettings) return;
        SaveSettingAsync(s => s.ShowNotifications = value).FireAndForget("SaveSettingAsync");
    }

    partial void OnMinimizeToTrayChanged(bool value)
    {
        if (_isLoadingSettings) return;
        SaveSettingAsync(s => s.MinimizeToTrayOnClose = value).FireAndForget("SaveSettingAsync");
    }

    partial void OnMinimizeOnConnectChanged(bool value)
    {
        if (_isLoadingSettings) return;
        SaveSettingAsync(s => s.MinimizeOnConnect = value).FireAndForget("SaveSettingAsync");
    }

    /// <summary>
    /// Order matters here. _xrayService receives the value before the loading guard, so the service
    /// matches the setting even while settings are being loaded; only the save is skipped then.
    /// AutoTunnelingEnabled is re-announced first, on every change.
    /// </summary>
    partial void OnSplitTunnelEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(AutoTunnelingEnabled));
        _xrayService.SplitTunnelEnabled = value;
        if (_isLoadingSettings) return;
        SaveSettingAsync(s => s.SplitTunnelEnabled = value).FireAndForget("SaveSetting(SplitTunnel)");
    }

    /// <summary>
    /// Same split as split tunneling: the service flag is updated on every change, and the save
    /// happens only outside loading.
    /// </summary>
    partial void OnRussianDirectEnabledChanged(bool value)
    {
        _xrayService.RussianDirectEnabled = value;
        if (_isLoadingSettings) return;
        SaveSettingAsync(s => s.RussianDirectEnabled = value).FireAndForget("SaveSetting(RussianDirect)");
    }

    partial void OnDirectDnsEnabledChanged(bool value)
    {
        _xrayService.DirectDnsEnabled = value;
        if (_isLoadingSettings) return;
        SaveSettingAsync(s => s.DirectDnsEnabled = value).FireAndForget("SaveSetting(DirectDns)");
    }

    /// <summary>
    /// The kill-switch value also reaches _xrayService during loading; persisting it waits until
    /// _isLoadingSettings is false.
    /// </summary>
    partial void OnKillSwitchEnabledChanged(bool value)
    {
        _xrayService.KillSwitchEnabled = value;
        if (_isLoadingSettings) return;
        SaveSettingAsync(s => s.KillSwitchEnabled = value).FireAndForget("SaveSetting(KillSwitch)");
    }

    partial void OnDnsLeakProtectionEnabledChanged(bool value)
    {
        _xrayService.DnsLeakProtectionEnabled = value;
        if (_isLoadingSettings) return;
        SaveSettingAsync(s => s.DnsLeakProtectionEnabled = value).FireAndForget("SaveSetting(DnsLeak)");
    }

    /// <summary>
    /// Expiry changes five dependent properties, from IsConnectEnabled to both network-status
    /// values, so all five are re-announced together.
    /// </summary>
    partial void OnIsSubscriptionExpiredChanged(bool value)
    {
        OnPropertyChanged(nameof(IsConnectEnabled));
        OnPropertyChanged(nameof(ShowSubscriptionEnded));
        OnPropertyChanged(nameof(ShowLatestVersion));
        OnPropertyChanged(nameof(NetworkStatusText));
        OnPropertyChanged(nameof(NetworkStatusColor));
    }

    /// <summary>
    /// A null or empty value is ignored, so nothing is applied to _loc and nothing is saved.
    /// Otherwise the language is applied first, and the save is then launched without waiting for
    /// it.
    /// </summary>
    private void OnSelectedLanguageChanged(string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            _loc.SetLanguage(value);
            SaveLanguageAsync(value).FireAndForget("SaveLanguageAsync");
        }
    }
}
