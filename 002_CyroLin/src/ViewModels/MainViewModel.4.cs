using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyroLin.Models;

namespace CyroLin.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// The toolkit generates a public property for each marked field, such as ServerSearchText,
        /// that raises change notification. Bindings and code must set the property, because
        /// writing the field directly notifies nothing.
        /// </summary>
        [ObservableProperty]
        private string _serverSearchText = string.Empty;

        [ObservableProperty]
        private int _serverFilterIndex = 0;

        /// <summary>
        /// Only replacing this collection raises a property change. Adding or removing items raises
        /// only the collection's own events. FilteredServers is a separate instance and nothing
        /// here keeps it in step with Servers.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ServerInfo> _servers = new();

        [ObservableProperty]
        private ObservableCollection<ServerInfo> _filteredServers = new();

        /// <summary>
        /// Null means no server is chosen, so check it before use.
        /// </summary>
        [ObservableProperty]
        private ServerInfo? _selectedServer;

        [ObservableProperty]
        private bool _isLoadingServers = false;

        [ObservableProperty]
        private bool _startWithSystem = false;

        [ObservableProperty]
        private bool _connectOnStart = false;

        /// <summary>
        /// The text fields start empty rather than null, so bindings and length checks work before
        /// any value is set.
        /// </summary>
        [ObservableProperty]
        private string _connectionConfig = string.Empty;

        [ObservableProperty]
        private string _licenseKeyInput = string.Empty;

        [ObservableProperty]
        private bool _isLicenseKeyValidated = false;

        [ObservableProperty]
        private bool _isRenewDialogOpen = false;

        [ObservableProperty]
        private bool _showNotifications = false;

        [ObservableProperty]
        private bool _minimizeToTray = false;

        [ObservableProperty]
        private bool _minimizeOnConnect = false;

        [ObservableProperty]
        private bool _splitTunnelEnabled = false;

        [ObservableProperty]
        private bool _russianDirectEnabled = false;

        [ObservableProperty]
        private bool _directDnsEnabled = false;

        [ObservableProperty]
        private bool _killSwitchEnabled = false;

        [ObservableProperty]
        private bool _dnsLeakProtectionEnabled = false;

        [ObservableProperty]
        private bool _isSettingHintPopupOpen = false;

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
        private bool _isSubscriptionExpired = false;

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
    }
}
