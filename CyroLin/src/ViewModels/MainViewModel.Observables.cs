/*
 * Holds the main view model's bindable UI state. The CommunityToolkit source generator turns each
 * underscore field marked ObservableProperty into a public property, such as ServerFilterIndex,
 * that raises change notifications when it is set to a new value. Views bind to these generated
 * properties rather than to the fields. All flags start false and the filter index starts at 0.
 */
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
        [ObservableProperty]
        private int _serverFilterIndex = 0;

        /// <summary>
        /// SelectedServer starts as null, so anything that reads it must handle the case where no
        /// server has been chosen.
        /// </summary>
        [ObservableProperty]
        private ServerInfo? _selectedServer;

        [ObservableProperty]
        private bool _isLoadingServers = false;

        [ObservableProperty]
        private bool _startWithSystem = false;

        [ObservableProperty]
        private bool _connectOnStart = false;

        [ObservableProperty]
        private bool _isLicenseKeyValidated = false;

        [ObservableProperty]
        private bool _isRenewDialogOpen = false;

        [ObservableProperty]
        private bool _minimizeOnConnect = false;

        [ObservableProperty]
        private bool _killSwitchEnabled = false;

        [ObservableProperty]
        private bool _isSettingHintPopupOpen = false;

        [ObservableProperty]
        private bool _isSubscriptionExpired = false;
    }
}
