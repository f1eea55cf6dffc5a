/*
 * Code-behind for the onboarding screen that connects its buttons to an OnboardingViewModel for
 * entering an activation key. The constructor hooks up edge-to-edge system bars, window dragging,
 * pasting and QR scanning, and the scan button is made visible on Android. Whenever the
 * DataContext becomes an OnboardingViewModel, the view hands it a delegate for opening URLs.
 * Pasted text goes straight to ApplyPastedKey. Scanned text is first checked with
 * AccessKeyValidator and confirmed in a dialog, then assigned to ActivationKey and run through
 * ActivateCommand. The two static callbacks are shared by every instance of the view.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CyroLin.Services;
using CyroLin.ViewModels;

namespace CyroLin.Views;

public partial class OnboardingView : UserControl
{
    /// <summary>
    /// Platform-specific QR scan callback. Set by platform code.
    /// Returns scanned string or <see langword="null"/> if cancelled.
    /// </summary>
    public static Func<Task<string?>> PlatformQrScanner { get; set; } = null!;

    /// <summary>
    /// Platform-specific clipboard read callback.
    /// </summary>
    public static Func<Task<string?>> PlatformClipboardReader { get; set; } = null!;

    /// <summary>
    /// Keeps the public properties of OnboardingViewModel from being trimmed away, because the XAML
    /// bindings reach them by reflection.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, typeof(OnboardingViewModel))]
    public OnboardingView()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) => SystemBars.ApplyEdgeToEdge(this);
        PointerPressed += OnViewPointerPressed;
        // The null-forgiving lookups assume the XAML declares both named buttons; if a name is
        // missing, subscribing throws.
        this.FindControl<Button>("PasteKeyButton")!.Click += OnPasteKeyClicked;
        var scanQrButton = this.FindControl<Button>("ScanQrButton")!;
        // Visibility is only ever set to true here, so on other systems the button keeps whatever
        // its XAML sets.
        if (OperatingSystem.IsAndroid())
            scanQrButton.IsVisible = true;
        scanQrButton.Click += OnScanQrClicked;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Runs on every DataContext change, so a replacement view model also gets the handler;
        // other types are ignored.
        if (DataContext is OnboardingViewModel vm)
            vm.OpenUrlHandler = OpenUrl;
    }

    private void OpenUrl(string url)
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // Only absolute URIs are launched, so a relative string such as "help/start" is
            // silently dropped; the launch task is not awaited.
            if (topLevel != null && Uri.TryCreate(url, UriKind.Absolute, out var uri))
                _ = topLevel.Launcher.LaunchUriAsync(uri);
        }
        catch { }
    }

    /// <summary>
    /// Prefers the static reader; otherwise it falls back to the Avalonia clipboard, and passes
    /// null to ApplyPastedKey if no top level or clipboard exists.
    /// </summary>
    private async void OnPasteKeyClicked(object? sender, RoutedEventArgs e)
    {
        // Use platform-specific clipboard reader if available.
        var clipText = PlatformClipboardReader != null
            ? await PlatformClipboardReader()
            : await (TopLevel.GetTopLevel(this)?.Clipboard?.GetTextAsync() ?? Task.FromResult<string?>(null));

        if (DataContext is OnboardingViewModel vm)
            vm.ApplyPastedKey(clipText);
    }

    private async void OnScanQrClicked(object? sender, RoutedEventArgs e)
    {
        if (PlatformQrScanner == null)
            return;

        // Loc may be null, in which case each message falls back to its English default below.
        var loc = (DataContext as OnboardingViewModel)?.Loc;
        string? result;
        try
        {
            result = await PlatformQrScanner();
        }
        catch
        {
            // A scanner exception ends the flow; a dialog appears only when
            // MainView.PlatformMessageDialog is set.
            if (MainView.PlatformMessageDialog is { } errDialog)
            {
                string title = loc?["QrScan_ScanErrorTitle"] ?? "Scan Error";
                string msg   = loc?["QrScan_ScanError"] ?? "A problem occurred while scanning the QR code.";
                await errDialog(title, msg);
            }
            return;
        }

        // null/empty means user cancelled — silently return
        if (string.IsNullOrWhiteSpace(result))
            return;

        // An invalid key leaves the view model untouched, so activation never starts.
        if (!AccessKeyValidator.Validate(result).Valid)
        {
            if (MainView.PlatformMessageDialog is { } dialog)
            {
                string title = loc?["QrScan_ErrorTitle"] ?? "QR Error";
                string msg   = loc?["QrScan_InvalidKey"] ?? "QR code does not contain a valid activation key.";
                await dialog(title, msg);
            }
            return;
        }

        // Show success dialog, then activate
        if (MainView.PlatformMessageDialog is { } okDialog)
        {
            string okTitle = loc?["QrScan_SuccessTitle"] ?? "QR Code";
            string okMsg   = loc?["QrScan_Success"] ?? "Congratulations! QR code successfully scanned and activated!";
            await okDialog(okTitle, okMsg);
        }

        if (DataContext is OnboardingViewModel vm)
        {
            // The key must be set before the command runs; HasError is read only after the command
            // completes.
            vm.ActivationKey = result;
            await vm.ActivateCommand.ExecuteAsync(null);

            if (vm.HasError && MainView.PlatformMessageDialog is { } activationDialog)
            {
                string failTitle = loc?["QrScan_ActivationProblemTitle"] ?? "Activation Problem";
                // The {0} placeholder receives ErrorMessage, so "timeout" yields "...during
                // activation: timeout".
                string failMsg   = loc?["QrScan_ActivationProblem"] ?? "Key scanned successfully, but a problem occurred during activation: {0}";
                await activationDialog(failTitle, string.Format(failMsg, vm.ErrorMessage));
            }
        }
    }

    private void OnViewPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a move; with no Window ancestor nothing happens.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        this.FindAncestorOfType<Window>()?.BeginMoveDrag(e);
    }
}
