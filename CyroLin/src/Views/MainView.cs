using Avalonia.Controls;
using Avalonia.Layout;
using CyroLin.ViewModels;

namespace CyroLin.Views;

/// <summary>
/// The main window's content: the desktop shell (side bar) or the mobile shell (bottom bar), with
/// an overlay for the view model's dialogs. It hands the view model its host callbacks: dialogs,
/// clipboard and opening links.
/// </summary>
public partial class MainView : UserControl
{
    /// <summary>
    /// Platform message dialog (title, text), set by platform code; null where the platform shows none.
    /// </summary>
    public static Func<string, string, Task>? PlatformMessageDialog { get; set; }

    private readonly Panel _overlayHost = new();

    public MainView()
    {
        Content = new Panel
        {
            Children = { UiPlatform.IsDesktop ? new DesktopShell() : new MobileShell(), _overlayHost },
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainViewModel vm) return;
            vm.ShowConfirmDialog = (title, text) => ShowDialogAsync(title, text, vm.Loc["Dialog_Yes"], vm.Loc["Dialog_No"]);
            vm.ShowMessageDialog = (title, text) => ShowDialogAsync(title, text, vm.Loc["Common_Close"], null);
            vm.ShowMandatoryUpdateDialog = (title, text) => ShowDialogAsync(title, text, vm.Loc["Update_InstallButton"], null);
            vm.CopyToClipboard = text => TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;
            vm.OpenUrlHandler = url =>
            {
                if (TopLevel.GetTopLevel(this) is { } top && Uri.TryCreate(url, UriKind.Absolute, out var uri))
                    _ = top.Launcher.LaunchUriAsync(uri);
            };
        };
    }

    /// <summary>Reads the clipboard into the licence page's key box.</summary>
    public async Task PasteLicenseKeyAsync()
    {
        var text = OnboardingView.PlatformClipboardReader is { } reader
            ? await reader()
            : await (TopLevel.GetTopLevel(this)?.Clipboard?.GetTextAsync() ?? Task.FromResult<string?>(null));
        if (DataContext is MainViewModel vm) await vm.ApplyPastedLicenseKeyAsync(text);
    }

    /// <summary>Scans a key from a QR code where the platform has a scanner.</summary>
    public async Task ScanQrAsync()
    {
        if (OnboardingView.PlatformQrScanner is not { } scan || DataContext is not MainViewModel vm) return;
        var result = await scan();
        if (!string.IsNullOrWhiteSpace(result)) await vm.ApplyPastedLicenseKeyAsync(result);
    }

    /// <summary>A modal overlay with one or two buttons; true when the first is pressed.</summary>
    private Task<bool> ShowDialogAsync(string title, string text, string ok, string? cancel)
    {
        var done = new TaskCompletionSource<bool>();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        Grid overlay = null!;
        void Close(bool result)
        {
            _overlayHost.Children.Remove(overlay);
            done.TrySetResult(result);
        }
        if (cancel is not null) buttons.Children.Add(DialogButton(cancel, "link", () => Close(false)));
        buttons.Children.Add(DialogButton(ok, "accent", () => Close(true)));

        var titleBlock = new TextBlock { Text = title };
        titleBlock.Classes.Add("dialogTitle");
        var textBlock = new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        textBlock.Classes.Add("dialogText");
        var card = new Border
        {
            MaxWidth = 440,
            Margin = new Avalonia.Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Spacing = 16, Children = { titleBlock, textBlock, buttons } },
        };
        card.Classes.Add("dialog");
        overlay = new Grid { Children = { card } };
        overlay.Bind(BackgroundProperty, overlay.GetResourceObservable("VnSmokeBrush"));
        _overlayHost.Children.Add(overlay);
        return done.Task;
    }

    private static Button DialogButton(string text, string style, Action click)
    {
        var button = new Button { Content = text };
        button.Classes.Add(style);
        button.Click += (_, _) => click();
        return button;
    }
}
