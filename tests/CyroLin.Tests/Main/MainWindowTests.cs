using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CyroLin.Models;
using CyroLin.Services;
using CyroLin.Services.Xray;
using CyroLin.ViewModels;
using CyroLin.Views;
using Microsoft.Extensions.DependencyInjection;

namespace CyroLin.Tests.Main;

public class ServersTests
{
    private static ServerInfo Server(string id, string name, string country, int port) =>
        new() { Id = id, Name = name, Country = country, CountryCode = id, Host = "127.0.0.1", Port = port };

    [AvaloniaFact]
    public async Task CachedList_IsShown_Searched_Filtered_AndPinged()
    {
        // Port 0 lets the OS choose a free port. This listener accepts TCP connects, so nl gets a
        // ping. The port from FreePort has no listener, so de's ping stays null.
        var open = new TcpListener(IPAddress.Loopback, 0);
        open.Start();
        try
        {
            int openPort = ((IPEndPoint)open.LocalEndpoint).Port, closedPort = TestSetup.FreePort();
            var (master, url) = TestSetup.StartMaster();
            using var _ = master;
            var (services, vm) = await TestSetup.MainAsync(url, new[]
            {
                Server("nl", "Netherlands, Amsterdam", "Netherlands", openPort),
                Server("de", "Germany, Frankfurt", "Germany", closedPort),
            });
            using var __ = services;

            Assert.Equal(2, vm.FilteredServers.Count);
            // The first server given ends up selected and flagged IsSelected.
            Assert.Equal("nl", vm.SelectedServer?.Id);
            Assert.True(vm.Servers.Single(s => s.Id == "nl").IsSelected);

            Assert.True(await TestSetup.WaitUntilAsync(() => vm.Servers.Single(s => s.Id == "nl").Ping > 0));
            Assert.Null(vm.Servers.Single(s => s.Id == "de").Ping);

            // Lower-case fragments match capitalized names, so the search ignores case. "frank"
            // finds only Frankfurt, and "netherl" finds only nl.
            vm.ServerSearchText = "frank";
            Assert.Equal("de", Assert.Single(vm.FilteredServers).Id);
            vm.ServerSearchText = "netherl";
            Assert.Equal("nl", Assert.Single(vm.FilteredServers).Id);
            // Clearing the text restores the full list before the favourite filter is tested.
            vm.ServerSearchText = "";

            vm.ToggleFavoriteCommand.Execute(vm.Servers.Single(s => s.Id == "de"));
            // After de is toggled, filter index 1 keeps only de. Index 0 shows both servers again.
            vm.ServerFilterIndex = 1;
            Assert.Equal("de", Assert.Single(vm.FilteredServers).Id);
            vm.ServerFilterIndex = 0;
            Assert.Equal(2, vm.FilteredServers.Count);
        }
        finally { open.Stop(); }
    }

    [AvaloniaFact]
    public async Task ChoosingAServer_IsRemembered_AndAsksFirstWhileConnected()
    {
        var (services, vm) = await TestSetup.MainAsync("http://127.0.0.1:9", new[]
        {
            Server("nl", "Netherlands", "Netherlands", 1), Server("de", "Germany", "Germany", 2),
        });
        using var _ = services;
        var de = vm.Servers.Single(s => s.Id == "de");

        // While disconnected, a selection takes effect at once and is saved as LastServerId.
        await vm.SelectServerCommand.ExecuteAsync(de);
        Assert.Same(de, vm.SelectedServer);
        Assert.Equal("de", (await services.GetRequiredService<ILocalStorageRepository>().LoadAppStateAsync()).LastServerId);

        // Setting Connected directly makes the view model act as if a tunnel were up. The confirm
        // dialog answers no, so it is asked exactly once, and both the selection and the status
        // stay unchanged.
        vm.ConnectionStatus = ConnectionStatus.Connected;
        var asked = 0;
        vm.ShowConfirmDialog = (_, _) => { asked++; return Task.FromResult(false); };
        await vm.SelectServerCommand.ExecuteAsync(vm.Servers.Single(s => s.Id == "nl"));
        Assert.Equal(1, asked);
        Assert.Same(de, vm.SelectedServer);
        Assert.Equal(ConnectionStatus.Connected, vm.ConnectionStatus);
    }
}

public class SettingsTests
{
    [AvaloniaFact]
    public async Task Toggles_AreSaved_AndReachTheXrayService()
    {
        var (services, vm) = await TestSetup.MainAsync("http://127.0.0.1:9", Array.Empty<ServerInfo>());
        using var _ = services;
        var xray = services.GetRequiredService<IXrayService>();
        var storage = services.GetRequiredService<ILocalStorageRepository>();

        // Restored values equal to the view model's defaults still reach the service.
        Assert.True(xray.DnsLeakProtectionEnabled);
        Assert.True(xray.DirectDnsEnabled);

        // Each setter has to reach the xray service and the saved state. AutoTunnelingEnabled
        // shows up as SplitTunnelEnabled, and ConnectOnStart as IsAutoConnect.
        vm.KillSwitchEnabled = true;
        vm.AutoTunnelingEnabled = false;
        vm.RussianDirectEnabled = false;
        vm.DnsLeakProtectionEnabled = false;
        vm.ShowNotifications = false;
        vm.MinimizeOnConnect = true;
        vm.ConnectOnStart = true;
        vm.StartWithSystem = true;
        // StartWithSystem writes an autostart entry under TestSetup.ConfigHome with the
        // --autostart argument and removes it when turned off. The file does not change at once,
        // hence the polling.
        var entry = Path.Combine(TestSetup.ConfigHome, "autostart", "cyrolin.desktop");
        Assert.True(await TestSetup.WaitUntilAsync(() => File.Exists(entry)));
        Assert.Contains("--autostart", await File.ReadAllTextAsync(entry));
        vm.StartWithSystem = false;
        Assert.True(await TestSetup.WaitUntilAsync(() => !File.Exists(entry)));
        Assert.True(xray.KillSwitchEnabled);
        Assert.False(xray.SplitTunnelEnabled);
        Assert.False(xray.RussianDirectEnabled);
        Assert.False(xray.DnsLeakProtectionEnabled);

        // Saving does not finish inside the setters, so the stored state is polled until every
        // value has landed.
        Assert.True(await TestSetup.WaitUntilAsync(() =>
        {
            var s = storage.LoadAppStateAsync().GetAwaiter().GetResult();
            return s.KillSwitchEnabled && !s.SplitTunnelEnabled && !s.RussianDirectEnabled && !s.DnsLeakProtectionEnabled
                   && !s.ShowNotifications && s.MinimizeOnConnect && s.IsAutoConnect;
        }));
    }

    [AvaloniaFact]
    public async Task LanguageAndTheme_AreApplied_AndSaved()
    {
        var (services, vm) = await TestSetup.MainAsync("http://127.0.0.1:9", Array.Empty<ServerInfo>());
        using var _ = services;
        var storage = services.GetRequiredService<ILocalStorageRepository>();
        var window = new Window { DataContext = vm, Content = new SettingsPage() };
        window.Show();
        // The theme ComboBox is found as the only one with three items.
        var themeBox = window.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemCount == 3);

        vm.SelectedLanguage = "English";
        Assert.Equal("Home", vm.Loc["Nav_Home"]);
        Assert.Equal("Light", vm.AvailableThemes[1]);
        // Loc switches at once, but the theme box needs polling before it shows the English text
        // for index 0.
        Assert.True(await TestSetup.WaitUntilAsync(() => Equals(themeBox.SelectedItem, "System default")));
        vm.SelectedLanguage = "Русский";
        Assert.Equal("Главная", vm.Loc["Nav_Home"]);

        // Index 2 sets ThemeVariant.Dark on the application and is saved as "Dark", together with
        // the language.
        vm.SelectedThemeIndex = 2;
        Assert.Equal(Avalonia.Styling.ThemeVariant.Dark, Avalonia.Application.Current!.RequestedThemeVariant);
        Assert.True(await TestSetup.WaitUntilAsync(() =>
        {
            var s = storage.LoadAppStateAsync().GetAwaiter().GetResult();
            return s.Theme == "Dark" && s.Language == "Русский";
        }));
        // The theme goes back to index 0 because Application.Current outlives this window.
        vm.SelectedThemeIndex = 0;
        window.Close();
    }
}

public class UpdateCheckTests
{
    [AvaloniaFact]
    public async Task SettingsCheck_SaysLatestVersion_WhenNoneIsNewer()
    {
        var dir = Directory.CreateTempSubdirectory("cyrolin-latest").FullName;
        var manifest = Path.Combine(dir, "latest.json");
        // The test expects this manifest, version 1.0.0 with force_update false, not to be newer
        // than the running app.
        await File.WriteAllTextAsync(manifest, "{\"version\":\"1.0.0\",\"force_update\":false}");
        var (master, url) = TestSetup.StartMaster(manifest);
        using var _ = master;
        var (services, vm) = await TestSetup.MainAsync(url, Array.Empty<ServerInfo>());
        using var __ = services;
        string? shown = null;
        // Capturing the text in place of a real dialog lets the command complete without UI.
        vm.ShowMessageDialog = (_, text) => { shown = text; return Task.CompletedTask; };

        await vm.CheckForUpdateCommand.ExecuteAsync(null);
        Assert.Equal(vm.Loc["Update_NoUpdatesMessage"], shown);
        Assert.Equal(vm.Loc["Update_NoUpdates"], vm.UpdateStatusText);
        Assert.False(vm.IsUpdateAvailable);
    }
}

public class LicenseTests
{
    [AvaloniaFact]
    public async Task RefusedOnlineCheck_LeavesTheLicenceInactive_AndConnectDisabled()
    {
        var (master, url) = TestSetup.StartMaster();
        using var _ = master;
        var (services, vm) = await TestSetup.MainAsync(url,
            new[] { new ServerInfo { Id = "nl", Name = "NL", Host = "127.0.0.1", Port = 1 } });
        using var __ = services;

        // The licence check ends refused after start-up, so the test waits for IsLicenseActivated
        // to turn false.
        Assert.True(await TestSetup.WaitUntilAsync(() => !vm.IsLicenseActivated));
        Assert.False(vm.IsConnectEnabled);
        Assert.Equal("https:••••••••/abc", vm.MaskedLicenseKey);

        // Connecting without an active licence shows the NoLicense text and code and leaves the
        // status at Disconnected.
        await vm.ConnectAsync();
        Assert.Equal(vm.Loc["ConnectFail_NoLicense"], vm.ConnectErrorText);
        Assert.Equal(ConnectFailureCodes.For(ConnectFailureReason.NoLicense), vm.ConnectErrorCode);
        Assert.True(vm.ShowConnectError);
        Assert.Equal(ConnectionStatus.Disconnected, vm.ConnectionStatus);
    }

    [AvaloniaFact]
    public async Task Demo_ShowsTheSampleState_AndCopiesTheReferralLink()
    {
        using var services = await TestSetup.ServicesAsync();
        // IsDemo is set only around construction and reset in finally, so a failure cannot leave
        // demo mode on for later tests.
        DebugHooks.IsDemo = true;
        MainViewModel vm;
        try { vm = services.GetRequiredService<MainViewModel>(); }
        finally { DebugHooks.IsDemo = false; }

        Assert.Equal(6, vm.Servers.Count);
        Assert.True(vm.IsLicenseActivated && vm.IsConnectEnabled);
        Assert.True(vm.ShowReferral);
        string? copied = null;
        vm.CopyToClipboard = text => { copied = text; return Task.CompletedTask; };
        await vm.CopyReferralLinkCommand.ExecuteAsync(null);
        Assert.Equal(vm.ReferralLink, copied);
        Assert.Equal("", await services.GetRequiredService<ILocalStorageRepository>().LoadActivationKeyAsync());
    }
}

public class ScreenTests
{
    [AvaloniaFact]
    public async Task MainWindow_ShowsEachOfTheFourPages()
    {
        var (services, vm) = await TestSetup.MainAsync("http://127.0.0.1:9",
            new[] { new ServerInfo { Id = "nl", Name = "Netherlands", Host = "127.0.0.1", Port = 1 } });
        using var _ = services;
        var window = new MainWindow { DataContext = vm, Content = new MainView() };
        window.Show();

        // All four pages exist in the window at the same time, and navigation only switches
        // IsVisible. Each step of the loop checks that exactly the selected page is visible.
        var pages = new Control[]
        {
            window.GetVisualDescendants().OfType<HomePage>().Single(),
            window.GetVisualDescendants().OfType<ServersPage>().Single(),
            window.GetVisualDescendants().OfType<SettingsPage>().Single(),
            window.GetVisualDescendants().OfType<LicensePage>().Single(),
        };
        for (int tab = 0; tab < 4; tab++)
        {
            vm.NavigateToTabCommand.Execute(tab.ToString());
            Assert.Equal(tab, vm.SelectedTabIndex);
            for (int i = 0; i < 4; i++) Assert.Equal(i == tab, pages[i].IsVisible);
        }
        window.AllowExit();
        window.Close();
    }
}
