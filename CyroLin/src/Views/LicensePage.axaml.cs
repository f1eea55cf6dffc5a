/*
 * Connects the license page's buttons to the enclosing MainView's paste and QR-scan actions, and
 * toggles the key section's visibility. Visibility is recomputed from a local toggle plus the view
 * model's license flags whenever either changes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CyroLin.ViewModels;

namespace CyroLin.Views;

public partial class LicensePage : UserControl
{
    bool _keySectionOpen;
    MainViewModel? _vm;

    public LicensePage()
    {
        InitializeComponent();
        this.FindControl<Button>("PasteLicenseKeyButton")!.Click += async (_, _) =>
        {
            if (Host is { } v) await v.PasteLicenseKeyAsync();
        };
        this.FindControl<Button>("ScanQrLicenseButton")!.Click += async (_, _) =>
        {
            if (Host is { } v) await v.ScanQrAsync();
        };
        this.FindControl<Button>("PairTvButton")!.Click += async (_, _) =>
        {
            if (Host is { } v) await v.ScanQrAsync();
        };
        this.FindControl<Button>("ChangeKeyButton")!.Click += (_, _) =>
        {
            _keySectionOpen = !_keySectionOpen;
            UpdateKeySection();
        };
        DataContextChanged += (_, _) =>
        {
            // Detaching from the previous view model stops it from driving this page after the
            // data context is replaced.
            if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm = DataContext as MainViewModel;
            if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
            UpdateKeySection();
        };
    }

    /// <summary>
    /// Looked up on every click, so clicks do nothing while the page is outside a MainView.
    /// </summary>
    MainView? Host => this.FindAncestorOfType<MainView>();

    void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.IsLicenseActivated)
            or nameof(MainViewModel.IsLicenseKeyValidated))
            UpdateKeySection();
    }

    void UpdateKeySection()
    {
        // Hidden only when activated, unvalidated and not toggled open; for example, activated
        // true, validated false and closed hides it.
        var show = _keySectionOpen || _vm is null
                   || !_vm.IsLicenseActivated
                   || _vm.IsLicenseKeyValidated;
        this.FindControl<Border>("KeySection")!.IsVisible = show;
    }
}
