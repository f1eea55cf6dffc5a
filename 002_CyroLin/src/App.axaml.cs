using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using CyroLin.Services;
using CyroLin.Theming;
using CyroLin.ViewModels;
using CyroLin.Views;

namespace CyroLin;

public partial class App : Application
{
    /// <summary>Registers the platform's own services (notifications, VPN host); set by the platform entry.</summary>
    public static Action<IServiceCollection>? PlatformServicesConfigurator { get; set; }

    public static IServiceProvider Services { get; private set; } = null!;

    private Window? _mainWindow;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Desktop gets the Fluent look, phones the Material one, both over Avalonia's FluentTheme.
        if (UiPlatform.IsDesktop)
        {
            Resources.MergedDictionaries.Add(new FluentTokens());
            Styles.Add(new FluentStyles());
        }
        else
        {
            Resources.MergedDictionaries.Add(new MaterialTokens());
            Styles.Add(new MaterialStyles());
        }
    }

    public static IServiceCollection ConfigureServices(IServiceCollection services)
    {
        services.AddHttpClient("master", c => c.Timeout = TimeSpan.FromSeconds(30));
        services.AddSingleton<ILocalStorageRepository, LocalStorageRepository>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<MasterApiClient>();
        services.AddSingleton<IAccountService, AccountService>();
        services.AddSingleton<ITrialService, TrialService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddTransient<LegalAgreementViewModel>();
        services.AddTransient<OnboardingViewModel>();
        PlatformServicesConfigurator?.Invoke(services);
        return services;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Services = ConfigureServices(new ServiceCollection()).BuildServiceProvider();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Windows replace one another during start-up, so only an explicit shutdown ends the app.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            StartAsync().FireAndForget("App.StartAsync");
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Applies the stored language and theme, then opens the first window.</summary>
    private async Task StartAsync()
    {
        var storage = Services.GetRequiredService<ILocalStorageRepository>();
        var state = await storage.LoadAppStateAsync();
        ApplyLanguageAndTheme(state.Language, state.Theme);

        if (await storage.LoadAcceptedAgreementFingerprintAsync() != LegalDocuments.AgreementFingerprint)
        {
            var vm = Services.GetRequiredService<LegalAgreementViewModel>();
            var window = new LegalAgreementWindow { DataContext = vm };
            vm.Accepted += () =>
            {
                window.AllowClose();
                OpenAfterAgreementAsync().FireAndForget("App.OpenAfterAgreement");
                window.Close();
            };
            Show(window);
            return;
        }
        await OpenAfterAgreementAsync();
    }

    private void ApplyLanguageAndTheme(string language, string theme)
    {
        var loc = Services.GetRequiredService<ILocalizationService>();
        loc.SetLanguage(string.IsNullOrEmpty(language)
            ? LocalizationService.LanguageForCulture(System.Globalization.CultureInfo.CurrentUICulture)
            : language);
        RequestedThemeVariant = theme.ToLowerInvariant() switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }

    /// <summary>Onboarding while no key is stored, the main window otherwise.</summary>
    private async Task OpenAfterAgreementAsync()
    {
        var key = await Services.GetRequiredService<ILocalStorageRepository>().LoadActivationKeyAsync();
        if (string.IsNullOrWhiteSpace(key))
            ShowOnboarding();
        else
            ShowMainWindow();
    }

    private void ShowOnboarding()
    {
        var vm = Services.GetRequiredService<OnboardingViewModel>();
        var window = CreateMainWindow();
        window.Content = new OnboardingView { DataContext = vm };
        vm.OnActivated += () =>
        {
            ShowMainWindow();
            window.Close();
        };
        vm.OnExitRequested += Shutdown;
        Show(window);
    }

    private void ShowMainWindow()
    {
    }

    private Window CreateMainWindow() => new Window { Title = "CyroLin VPN", Width = 980, Height = 660 };

    private void Show(Window window)
    {
        _mainWindow = window;
        window.Show();
    }

    private void Shutdown() =>
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();

    /// <summary>Shows the main window again (from the tray or a second start) and brings it to the front.</summary>
    public void BringMainWindowToFront()
    {
        if (_mainWindow is null) return;
        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized) _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }
}
