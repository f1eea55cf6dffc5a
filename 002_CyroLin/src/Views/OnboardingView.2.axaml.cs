using System;
using Avalonia.Controls;
using Avalonia.Input.TextInput;
using CyroLin.Services;

namespace CyroLin.Views;

public partial class OnboardingView : UserControl
{
    /// <summary>
    /// Created lazily on the first paste or scan click and then reused by both buttons, so
    /// constructing the view does no clipboard or camera setup.
    /// </summary>
    private ActivationService? _activationService;

    public OnboardingView()
    {
        InitializeComponent();

        var pasteBtn = this.FindControl<Button>("PasteKeyButton");
        if (pasteBtn != null)
        {
            pasteBtn.Click += async (_, _) =>
            {
                if (_activationService == null) _activationService = new ActivationService();
                var v = await _activationService.ReadClipboardAsync();
                // Blank or whitespace clipboard text is ignored, leaving the current key
                // untouched; the key is only applied when the view model is the bound context.
                if (DataContext is ViewModels.OnboardingViewModel vm && !string.IsNullOrWhiteSpace(v))
                {
                    vm.ActivationKey = v;
                    // The key is set before the command runs so the load sees the new value;
                    // CanExecute is checked because the command may refuse while busy.
                    if (vm.LoadActivationTokenCommand.CanExecute(null)) vm.LoadActivationTokenCommand.Execute(null);
                }
            };
        }
        var scanBtn = this.FindControl<Button>("ScanQrButton");
        if (scanBtn != null)
        {
            scanBtn.Click += async (_, _) =>
            {
                if (_activationService == null) _activationService = new ActivationService();
                // Returns silently when scanning is unavailable, so a visible button does nothing
                // rather than failing.
                if (!_activationService.IsQrScanAvailable) return;
                var v = await _activationService.ScanAsync();
                if (!string.IsNullOrWhiteSpace(v) && DataContext is ViewModels.OnboardingViewModel vm)
                {
                    vm.ActivationKey = v;
                    if (vm.LoadActivationTokenCommand.CanExecute(null)) vm.LoadActivationTokenCommand.Execute(null);
                }
            };
        }
    }
}
