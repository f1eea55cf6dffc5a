using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using CyroLin.Services;
using CyroLin.Stubs;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(CyroLin.Tests.TestSetup))]
// Storage lives in one data folder per process, so tests that touch it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyroLin.Tests;

public static class TestSetup
{
    public static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "cyrolin-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void PointStorageAtTempFolder()
    {
        DebugHooks.DataRoot = DataRoot;
        // The autostart entry goes under the tests' own folder, never into the user's ~/.config.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        // The platform services as the desktop program registers them.
        App.PlatformServicesConfigurator = services =>
        {
            services.AddSingleton<INotificationService, CyroLin.Desktop.DesktopNotificationService>();
            services.AddSingleton<CyroLin.Services.Xray.IAppleVpnController, CyroLin.Desktop.VpnHostStandIn>();
        };
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string ConfigHome => Path.Combine(DataRoot, "config");

    public static string StorageDirectory => Path.Combine(DataRoot, "CyroLin");

    /// <summary>The app's own service container, with storage emptied and pointed at the given master.</summary>
    public static async Task<ServiceProvider> ServicesAsync(string masterUrl = "http://127.0.0.1:9")
    {
        var services = App.ConfigureServices(new ServiceCollection()).BuildServiceProvider();
        var storage = services.GetRequiredService<ILocalStorageRepository>();
        storage.ClearAll();
        var state = await storage.LoadAppStateAsync();
        state.MasterUrl = masterUrl;
        await storage.SaveAppStateAsync(state);
        return services;
    }

    /// <summary>The app's container with a stored key and cached servers, and its main view model once start-up is done.</summary>
    public static async Task<(ServiceProvider Services, CyroLin.ViewModels.MainViewModel Vm)> MainAsync(
        string masterUrl, IEnumerable<CyroLin.Models.ServerInfo> cached, string key = "https://sub.example/key/abc")
    {
        var services = await ServicesAsync(masterUrl);
        var storage = services.GetRequiredService<ILocalStorageRepository>();
        await storage.SaveActivationKeyAsync(key);
        await storage.SaveServersAsync(cached.ToList());
        var vm = services.GetRequiredService<CyroLin.ViewModels.MainViewModel>();
        Assert.True(await WaitUntilAsync(() => vm.IsStartupInitializationComplete));
        return (services, vm);
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static (MasterStub Stub, string Url) StartMaster(string? manifest = null, string? file = null)
    {
        int port = FreePort();
        return (new MasterStub(port, manifest, file), $"http://127.0.0.1:{port}");
    }

    /// <summary>Runs the UI dispatcher until the condition holds or the time is up.</summary>
    public static async Task<bool> WaitUntilAsync(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            await Task.Delay(20);
        }
        return condition();
    }
}
