using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using CyroLin.Services;
using CyroLin.Services.Xray;
using CyroLin.Theming;
using CyroLin.ViewModels;
using CyroLin.Views;

namespace CyroLin;

public partial class App : Application
{
    /// <summary>Registers the platform's own services (notifications, VPN host); set by the platform entry.</summary>
    public static Action<IServiceCollection>? PlatformServicesConfigurator { get; set; }

    /// <summary>
    /// Null until OnFrameworkInitializationCompleted builds the provider, and every later step
    /// resolves its services from here.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>The main window's view model, once the main window has opened.</summary>
    public MainViewModel? MainViewModel { get; private set; }

    /// <summary>
    /// The last window passed to Show, whether agreement, onboarding or main, so the tray and a
    /// second start always reach the window currently open.
    /// </summary>
    private Window? _mainWindow;
    private TrayIcon? _trayIcon;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Faults of fire-and-forget tasks are traced by the tunnel library; they land in the app log.
        System.Diagnostics.Trace.Listeners.Add(new AppLogTraceListener());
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

    /// <summary>
    /// Singletons live as long as the provider. The agreement and onboarding view models are
    /// transient, so each window gets a fresh one. The platform configurator runs last, so its
    /// registrations for a type already added here win on resolve.
    /// </summary>
    public static IServiceCollection ConfigureServices(IServiceCollection services)
    {
        // Clients are looked up by these names, so a consumer asking for a different name gets
        // none of these timeouts.
        services.AddHttpClient("master", c => c.Timeout = TimeSpan.FromSeconds(30));
        services.AddHttpClient("Subscription", c => c.Timeout = TimeSpan.FromSeconds(30));
        services.AddSingleton<ILocalStorageRepository, LocalStorageRepository>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<MasterApiClient>();
        services.AddSingleton<IAccountService, AccountService>();
        services.AddSingleton<ITrialService, TrialService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<ISubscriptionService, SubscriptionService>();
        services.AddSingleton<IPingService, PingService>();
        services.AddSingleton<INetworkStatusService, NetworkStatusService>();
        services.AddSingleton<ITrafficMonitorService, TrafficMonitorService>();
        services.AddSingleton<IAutoStartService, AutoStartService>();
        services.AddSingleton<ISubscriptionMonitorService, SubscriptionMonitorService>();
        services.AddSingleton<IDiagnosticLogService, DiagnosticLogService>();
        services.AddSingleton<MasterDirectoryResolver>();
        services.AddSingleton<LicenseSharingServer>();
        // The connect engine; the platform registers the system VPN tunnel it drives (IAppleVpnController).
        services.AddSingleton<IXrayService, AppleXrayService>();
        services.AddSingleton<MainViewModel>();
        services.AddTransient<LegalAgreementViewModel>();
        services.AddTransient<OnboardingViewModel>();
        PlatformServicesConfigurator?.Invoke(services);
        return services;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Built before StartAsync, because StartAsync and every Show method resolve from Services.
        Services = ConfigureServices(new ServiceCollection()).BuildServiceProvider();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Windows replace one another during start-up, so only an explicit shutdown ends the app.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Read later by ShowMainWindow, so it has to be set before StartAsync runs.
            _autoStarted = desktop.Args?.Contains("--autostart") == true;
            // Only desktop lifetimes open a window from here.
            StartAsync().FireAndForget("App.StartAsync");
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Applies the stored language and theme, then opens the first window.</summary>
    private async Task StartAsync()
    {
        // The demo shows the sample main window; storage and licence checks are not started.
        if (DebugHooks.IsDemo)
        {
            ShowMainWindow();
            return;
        }

        var storage = Services.GetRequiredService<ILocalStorageRepository>();
        var state = await storage.LoadAppStateAsync();
        ApplyLanguageAndTheme(state.Language, state.Theme);

        // Any mismatch, including no stored fingerprint, shows the agreement. Changing the
        // fingerprint makes every user accept again.
        if (await storage.LoadAcceptedAgreementFingerprintAsync() != LegalDocuments.AgreementFingerprint)
        {
            var vm = Services.GetRequiredService<LegalAgreementViewModel>();
            var window = new LegalAgreementWindow { DataContext = vm };
            vm.Accepted += () =>
            {
                // AllowClose comes before Close. The next window is opened before this one closes,
                // and with explicit shutdown mode closing it never ends the app.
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
        // An empty stored language falls back to the current UI culture.
        loc.SetLanguage(string.IsNullOrEmpty(language)
            ? LocalizationService.LanguageForCulture(System.Globalization.CultureInfo.CurrentUICulture)
            : language);
        // An empty or unrecognised theme follows the system variant.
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
        // A whitespace-only key counts as no key.
        if (string.IsNullOrWhiteSpace(key))
            ShowOnboarding();
        else
            ShowMainWindow();
    }

    private void ShowOnboarding()
    {
        var vm = Services.GetRequiredService<OnboardingViewModel>();
        var window = new MainWindow { DataContext = vm, Content = new OnboardingView() };
        vm.OnActivated += () =>
        {
            // The main window opens before onboarding closes, so a window is always on screen.
            ShowMainWindow();
            // The onboarding window closes without ending the app.
            window.AllowExit();
            window.Close();
        };
        vm.OnExitRequested += Shutdown;
        Show(window);
    }

    private bool _autoStarted;

    /// <summary>The main window with its view model, the licence sharing server and the tray icon.</summary>
    private void ShowMainWindow()
    {
        // A singleton, so every call returns the same view model.
        var vm = MainViewModel = Services.GetRequiredService<MainViewModel>();
        if (_autoStarted) vm.NotifyAutoStartLaunch();
        // The demo never starts the sharing server.
        if (!DebugHooks.IsDemo) Services.GetRequiredService<LicenseSharingServer>().Start();

        var window = new MainWindow { DataContext = vm, Content = new MainView() };
        vm.MinimizeRequested += () => window.WindowState = WindowState.Minimized;
        CreateTrayIcon(vm, window);
        Show(window);
    }

    private void CreateTrayIcon(MainViewModel vm, MainWindow window)
    {
        var connect = new NativeMenuItem(vm.TrayConnectionText);
        connect.Click += (_, _) => vm.ToggleConnectionCommand.Execute(null);
        vm.PropertyChanged += (_, e) =>
        {
            // Only this item follows later changes. The other headers keep the text they had when
            // the menu was built.
            if (e.PropertyName == nameof(MainViewModel.TrayConnectionText)) connect.Header = vm.TrayConnectionText;
        };
        var servers = new NativeMenuItem(vm.Loc["Tray_Servers"]);
        // The tab ids "1" and "2" are the values NavigateToTabCommand expects for servers and
        // settings.
        servers.Click += (_, _) => { vm.NavigateToTabCommand.Execute("1"); BringMainWindowToFront(); };
        var settings = new NativeMenuItem(vm.Loc["Tray_Settings"]);
        settings.Click += (_, _) => { vm.NavigateToTabCommand.Execute("2"); BringMainWindowToFront(); };
        var exit = new NativeMenuItem(vm.Loc["Tray_Exit"]);
        exit.Click += (_, _) =>
        {
            // AllowExit precedes Shutdown, as in onboarding, so the window's close goes through.
            window.AllowExit();
            Shutdown();
        };

        _trayIcon = new TrayIcon
        {
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://CyroLin/Assets/cyrolin-icon.ico"))),
            ToolTipText = "CyroLin VPN",
            Menu = new NativeMenu { Items = { connect, servers, settings, new NativeMenuItemSeparator(), exit } },
        };
        _trayIcon.Clicked += (_, _) => BringMainWindowToFront();
        // Replaces the app's tray icon set with this single icon.
        TrayIcon.SetIcons(this, new TrayIcons { _trayIcon });
    }

    private void Show(Window window)
    {
        // Every window shown becomes the target of BringMainWindowToFront.
        _mainWindow = window;
        window.Show();
    }

    /// <summary>
    /// Does nothing on non-desktop lifetimes.
    /// </summary>
    private void Shutdown() =>
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();

    /// <summary>Shows the main window again (from the tray or a second start) and brings it to the front.</summary>
    public void BringMainWindowToFront()
    {
        if (_mainWindow is null) return;
        _mainWindow.Show();
        // A minimized window is restored before Activate, so it actually comes to the front.
        if (_mainWindow.WindowState == WindowState.Minimized) _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }
}
