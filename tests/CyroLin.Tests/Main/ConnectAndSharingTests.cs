using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using CyroLin.Desktop;
using CyroLin.Models;
using CyroLin.Services;
using CyroLin.Services.Xray;
using CyroLin.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CyroLin.Tests.Main;

/// <summary>The connect engine behind the licence: AppleXrayService on the VPN host stand-in, with the test's own candidates and probe.</summary>
public class ConnectTests
{
    /// <summary>
    /// Test nodes differ only in Host, so ServerAddress and UnreachableHosts show which node an
    /// attempt used.
    /// </summary>
    private static ServerConnectionInfo Node(string host) => new()
    {
        Host = host, VlessUuid = "0f6c7a0e-5c3b-4d1f-9a52-3b3c1f2e4d5a", RealityPublicKey = "pk", RealitySni = "sni.example",
        VlessPort = 443,
    };

    private static (AppleXrayService Xray, VpnHostStandIn Vpn, List<ConnectionStatus> Seen) Create(
        Func<CancellationToken, Task<bool>> probe, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        var vpn = new VpnHostStandIn();
        // The default delay completes at once, so a reconnect costs no time. A test passes its own
        // delay when it needs to hold a reconnect open.
        var xray = new AppleXrayService(vpn, probe, (_, _) => Task.FromResult("127.0.0.1"), delay ?? ((_, _) => Task.CompletedTask));
        var seen = new List<ConnectionStatus>();
        // The lock guards the list because the reconnect test reads it while the service may still
        // be adding statuses.
        xray.OnStatusChanged += s => { lock (seen) seen.Add(s); };
        return (xray, vpn, seen);
    }

    [Fact]
    public async Task Connects_ThenReconnectsAfterADrop()
    {
        var (xray, vpn, seen) = Create(_ => Task.FromResult(true));
        await xray.ConnectAsync(new ServerInfo { Id = "nl" }, new[] { Node("node1.example") });

        Assert.True(xray.IsConnected);
        Assert.Equal(new[] { ConnectionStatus.Connecting, ConnectionStatus.Connected }, seen);
        Assert.Equal("node1.example", vpn.ServerAddress);
        // The xray configuration is stored as a JSON string under KeyXrayConfig. Finding "vless"
        // in it shows that the node's protocol reached the tunnel configuration.
        Assert.Contains("\"vless\"", (string)vpn.Configuration![AppleTunnelConfig.KeyXrayConfig]);

        // Reporting Disconnected from the host acts like the system dropping the tunnel. The
        // service has to reconnect with no call from the test, so the loop polls for up to 10
        // seconds until it is connected and has reported two more statuses.
        vpn.SetStatus(AppleVpnStatus.Disconnected);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!(xray.IsConnected && seen.Count >= 4) && DateTime.UtcNow < deadline) await Task.Delay(20);
        // Skip(2) drops the first Connecting and Connected of the initial connect.
        Assert.Equal(new[] { ConnectionStatus.Reconnecting, ConnectionStatus.Connected }, seen.Skip(2));

        await xray.DisconnectAsync();
        Assert.False(xray.IsConnected);
        Assert.Equal(AppleVpnStatus.Disconnected, vpn.Status);
    }

    [Fact]
    public async Task ADisconnectDuringAReconnect_EndsDisconnected()
    {
        // The delay does not complete until wait is set. This holds the service inside its
        // reconnect step while DisconnectAsync is called.
        var wait = new TaskCompletionSource();
        var (xray, vpn, seen) = Create(_ => Task.FromResult(true), (_, _) => wait.Task);
        await xray.ConnectAsync(new ServerInfo { Id = "nl" }, new[] { Node("node1.example") });

        vpn.SetStatus(AppleVpnStatus.Disconnected);
        var disconnect = xray.DisconnectAsync();
        // The delay is released only after the disconnect has begun. The pending reconnect must
        // not bring the tunnel back, so the last reported status has to be Disconnected.
        wait.SetResult();
        await disconnect;

        Assert.Equal(new[] { ConnectionStatus.Reconnecting, ConnectionStatus.Disconnected }, seen.Skip(2));
        Assert.False(xray.IsConnected);
    }

    [Fact]
    public async Task SwitchingWhileConnected_ReportsConnectedAgain_AndAFailedSwitchLeavesItDisconnected()
    {
        // The probe reads up on every call, so setting it to false later makes the next connect
        // fail.
        var up = true;
        var (xray, vpn, seen) = Create(_ => Task.FromResult(up));
        await xray.ConnectAsync(new ServerInfo { Id = "nl" }, new[] { Node("node1.example") });
        await xray.ConnectAsync(new ServerInfo { Id = "de" }, new[] { Node("node2.example") });

        // A switch while connected reports Connecting then Connected again, not Reconnecting.
        Assert.Equal(new[] { ConnectionStatus.Connecting, ConnectionStatus.Connected, ConnectionStatus.Connecting, ConnectionStatus.Connected }, seen);
        Assert.Equal("node2.example", vpn.ServerAddress);

        up = false;
        // With the probe failing, the third connect throws and the connection to node2 is not
        // kept.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => xray.ConnectAsync(new ServerInfo { Id = "fi" }, new[] { Node("node3.example") }));
        Assert.False(xray.IsConnected);
    }

    [Fact]
    public async Task ATunnelWithoutTraffic_FailsWithItsReasonAndCode()
    {
        var (xray, _, seen) = Create(_ => Task.FromResult(false));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => xray.ConnectAsync(new ServerInfo(), new[] { Node("a.example"), Node("b.example") }));

        // All three progress flags are passed as false, and the same call with a plain Exception
        // gives Unknown (see ConnectFailureTests). So the TunnelUpButNoTraffic result has to come
        // from the exception the service threw.
        var reason = ConnectFailureClassifier.Classify(ex, false, false, false);
        Assert.Equal(ConnectFailureReason.TunnelUpButNoTraffic, reason);
        Assert.Equal("VN-CON-16", ConnectFailureCodes.For(reason));
        // Both hosts end up unreachable. Sorting makes the check independent of the order in which
        // they were tried.
        Assert.Equal(new[] { "a.example", "b.example" }, xray.UnreachableHosts.OrderBy(h => h));
        Assert.Equal(ConnectionStatus.Error, seen.Last());
        Assert.False(xray.IsConnected);
    }

    [Fact]
    public async Task Cancel_StopsTheTunnel_AndLeavesItDisconnected()
    {
        using var cts = new CancellationTokenSource();
        // The probe cancels the caller's token itself and then waits on its own token.
        // Cancellation therefore arrives while the tunnel is up, and the host must still end at
        // Disconnected.
        var (xray, vpn, _) = Create(async ct => { cts.Cancel(); await Task.Delay(Timeout.Infinite, ct); return true; });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => xray.ConnectAsync(new ServerInfo(), new[] { Node("a.example") }, cts.Token));
        Assert.False(xray.IsConnected);
        Assert.Equal(AppleVpnStatus.Disconnected, vpn.Status);
    }
}

public class DiagnosticLogTests
{
    [AvaloniaFact]
    public async Task Logs_AreBundled_TheMastersRefusalIsShown_AndWithoutAKeyNothingIsSent()
    {
        var (master, url) = TestSetup.StartMaster();
        using var _ = master;
        var (services, vm) = await TestSetup.MainAsync(url, Array.Empty<ServerInfo>());
        using var __ = services;
        DesktopDebugLog.Write("Test", "a line for the bundle");
        // The faulted task passed to FireAndForget must appear in app.log under its label, as the
        // check on the bundle shows.
        Task.FromException(new InvalidOperationException("a background fault")).FireAndForget("BackgroundJob");

        await using (var bundle = await services.GetRequiredService<IDiagnosticLogService>().CreateBundleAsync())
        {
            using var zip = ZipFile.OpenRead(bundle!.FilePath);
            Assert.Contains(zip.Entries, e => e.Name == "app.log");
            using var log = new StreamReader(zip.Entries.First(e => e.Name == "app.log").Open());
            Assert.Contains("BackgroundJob: System.InvalidOperationException: a background fault", await log.ReadToEndAsync());
        }

        await vm.SendDiagnosticLogsCommand.ExecuteAsync(null);
        // The master answers the upload with 403. The status text is the localized error formatted
        // with that code, and no report id is kept.
        Assert.Equal(string.Format(vm.Loc["DiagnosticLog_Error"], 403), vm.DiagnosticLogStatusText);
        Assert.Equal("", vm.DiagnosticLogReportId);

        services.GetRequiredService<ILocalStorageRepository>().ClearAll();
        // Clearing storage and building a new provider gives a view model whose saved state holds
        // only the master URL and no key. Its send has to end with the NoKey text.
        var fresh = App.ConfigureServices(new ServiceCollection()).BuildServiceProvider();
        await using var ___ = fresh;
        await fresh.GetRequiredService<ILocalStorageRepository>().SaveAppStateAsync(new AppState { MasterUrl = url });
        var noKey = fresh.GetRequiredService<MainViewModel>();
        await noKey.SendDiagnosticLogsCommand.ExecuteAsync(null);
        Assert.Equal(noKey.Loc["DiagnosticLog_NoKey"], noKey.DiagnosticLogStatusText);
    }
}

public class LicenseSharingTests
{
    /// <summary>
    /// Writes a raw request to port 19877 and reads until the server closes the connection. It
    /// returns the status line, headers and body as one string, so it depends on the server closing
    /// after each reply.
    /// </summary>
    private static async Task<string> HttpAsync(string request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, 19877);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }

    [AvaloniaFact]
    public async Task TheTvGetsTheKey_OnlyWithThePin()
    {
        var (services, vm) = await TestSetup.MainAsync("http://127.0.0.1:9", Array.Empty<ServerInfo>(), "https://sub.example/key/tv");
        using var _ = services;
        services.GetRequiredService<LicenseSharingServer>().Start();
        // The PIN is expected to be exactly six digits.
        Assert.True(await TestSetup.WaitUntilAsync(() => vm.SharingPin.Length == 6 && vm.SharingPin.All(char.IsDigit)));
        var pin = vm.SharingPin;

        using (var udp = new UdpClient())
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            string? reply = null;
            // The discovery datagram is resent every 500 ms for up to 10 seconds, because the
            // first one can go out before anything answers on port 19876.
            while (reply is null && DateTime.UtcNow < deadline)
            {
                await udp.SendAsync(Encoding.UTF8.GetBytes("CYROLIN_TV_DISCOVER"), new IPEndPoint(IPAddress.Loopback, 19876));
                var receive = udp.ReceiveAsync();
                if (await Task.WhenAny(receive, Task.Delay(500)) == receive) reply = Encoding.UTF8.GetString(receive.Result.Buffer);
            }
            Assert.Equal("CYROLIN_CLIENT_HERE", reply);
        }

        var ok = await HttpAsync($"GET /cyrolin/license HTTP/1.1\r\nX-CyroLin-Pin: {pin}\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 200", ok);
        Assert.EndsWith("{\"key\":\"https://sub.example/key/tv\"}", ok);

        // A value of seven characters that ends in a letter gets 401. After the refresh below, the
        // old PIN gets 401 too.
        Assert.StartsWith("HTTP/1.1 401", await HttpAsync("GET /cyrolin/license HTTP/1.1\r\nX-CyroLin-Pin: 000000x\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 404", await HttpAsync("GET /other HTTP/1.1\r\n\r\n"));

        // POST /cyrolin/refresh-pin has to replace the PIN, and the view model then shows the new
        // one.
        Assert.StartsWith("HTTP/1.1 200", await HttpAsync("POST /cyrolin/refresh-pin HTTP/1.1\r\n\r\n"));
        Assert.True(await TestSetup.WaitUntilAsync(() => vm.SharingPin != pin));
        Assert.StartsWith("HTTP/1.1 401", await HttpAsync($"GET /cyrolin/license HTTP/1.1\r\nX-CyroLin-Pin: {pin}\r\n\r\n"));
    }
}

public class StartTests
{
    [Fact]
    public void ASecondStart_SignalsTheFirstOverThePipe_AndExits()
    {
        // This test holds the single-instance name the way a running first copy does.
        using var first = new Mutex(true, "Global\\CyroLinDesktopSingleInstance", out bool created);
        Assert.True(created);
        // The pipe server exists before the second copy starts, so that copy's connect finds a
        // listener. Exactly one byte, 1, is expected, followed by exit code 0 within 30 seconds.
        using var pipe = new NamedPipeServerStream("CyroLinDesktopShowWindow", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var connected = pipe.WaitForConnectionAsync();

        var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "CyroLin.Desktop.exe" : "CyroLin.Desktop");
        // CYROLIN_DATA_ROOT points the child process at the test's data directory.
        using var second = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, Environment = { ["CYROLIN_DATA_ROOT"] = TestSetup.DataRoot } })!;

        Assert.True(connected.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(1, pipe.ReadByte());
        Assert.True(second.WaitForExit(30_000));
        Assert.Equal(0, second.ExitCode);
        first.ReleaseMutex();
    }
}
