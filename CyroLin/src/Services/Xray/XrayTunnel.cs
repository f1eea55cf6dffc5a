/*
 * Runs one xray core as a child process for a single race attempt and exposes it as a local SOCKS5
 * port. ConnectAsync writes a temporary config from BuildConfig, starts the core, forwards its
 * output to the log and returns once the SOCKS port accepts a TCP connection. ValidateTrafficAsync
 * then optionally proves that traffic flows through that port. DisposeAsync kills the process and
 * deletes the config file. Dial errors seen in the core's output or in the probe are kept in
 * LastDialError.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using CyroLin.Models;

namespace CyroLin.Services.Xray;

/// <summary>
/// One xray core process serving a local SOCKS5 inbound and one outbound to the node, built for a
/// single race attempt. The core is the <c>xray</c> program beside the app or on PATH.
/// </summary>
public sealed class XrayTunnel : IAsyncDisposable
{
    private readonly XrayAttempt _attempt;
    private readonly int _socksPort;
    private readonly Action<string>? _log;
    private Process? _process;
    private string? _configPath;

    public XrayTunnel(ServerConnectionInfo node, int socksPort, Action<string>? log, int port,
        bool forceWs = false, bool viaBridge = false, string? sniOverride = null,
        string? bridgeHost = null, int bridgePort = 0, PartnerBypassServer? bridgePartner = null)
    {
        // The attempt's port depends on the mode: a bridge uses bridgePort, WebSocket uses the
        // node's WsTlsPort, and otherwise the given port is used. The bridge flag wins when both
        // flags are set.
        _attempt = new XrayAttempt(node, viaBridge ? bridgePort : forceWs ? node.WsTlsPort : port, forceWs, viaBridge,
            sniOverride, bridgeHost, bridgePartner);
        _socksPort = socksPort;
        _log = log;
    }

    /// <summary>The last dial error the core reported, if any.</summary>
    public string? LastDialError { get; private set; }

    /// <summary>Starts the core and waits until its SOCKS port accepts connections.</summary>
    public async Task ConnectAsync(CancellationToken lifetimeToken, CancellationToken attemptToken)
    {
        // A fresh GUID-based name per tunnel lets several race attempts run cores side by side
        // without sharing a config file.
        _configPath = Path.Combine(Path.GetTempPath(), $"cyrolin-xray-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(_configPath, BuildConfig(), attemptToken).ConfigureAwait(false);

        var start = new ProcessStartInfo(FindCore(), $"run -c \"{_configPath}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        _process = Process.Start(start) ?? throw new InvalidOperationException("xray не запустился");
        _process.OutputDataReceived += (_, e) => OnCoreLine(e.Data);
        _process.ErrorDataReceived += (_, e) => OnCoreLine(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Cancelling the lifetime token kills the core at any later point. This is separate from
        // the attempt token, which only bounds startup and probing.
        lifetimeToken.Register(() => KillQuietly());

        while (true)
        {
            attemptToken.ThrowIfCancellationRequested();
            // A core that exits early, for example on a bad config, fails the attempt at once
            // instead of polling until cancellation.
            if (_process.HasExited) throw new InvalidOperationException($"xray завершился с кодом {_process.ExitCode}");
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, _socksPort, attemptToken).ConfigureAwait(false);
                return;
            }
            catch (SocketException)
            {
                // Polls every 100 ms until the port opens, and only the attempt token ends the
                // wait.
                await Task.Delay(100, attemptToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// With <paramref name="proveUp"/> a request must pass through the tunnel within the budget;
    /// without it a running core is enough.
    /// </summary>
    public async Task<bool> ValidateTrafficAsync(CancellationToken ct, bool proveUp, TimeSpan budget)
    {
        if (_process is null || _process.HasExited) return false;
        // Without proveUp, only the process being alive is checked.
        if (!proveUp) return true;

        using var handler = new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{_socksPort}"), UseProxy = true };
        using var http = new HttpClient(handler) { Timeout = budget };
        try
        {
            // Any status other than 200 or 204, such as a portal page, counts as failure.
            using var response = await http.GetAsync("http://cp.cloudflare.com/generate_204", ct).ConfigureAwait(false);
            return (int)response.StatusCode is 200 or 204;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Keeps only the first error, so a dial error already taken from the core's output is
            // not overwritten.
            LastDialError ??= ex.Message;
            return false;
        }
    }

    /// <summary>The tunnel configuration with the tun inbound replaced by a local SOCKS inbound.</summary>
    private string BuildConfig()
    {
        // Starts from the config AppleTunnelConfig builds for this attempt and swaps its inbounds
        // for a single loopback SOCKS inbound, so the outbound under test is that same config's
        // outbound.
        var config = JsonNode.Parse(AppleTunnelConfig.BuildXrayJson(_attempt, _attempt.DialHost, new AppleRoutingOptions()))!;
        config["inbounds"] = new JsonArray(new JsonObject
        {
            ["tag"] = "socks",
            ["listen"] = "127.0.0.1",
            ["port"] = _socksPort,
            ["protocol"] = "socks",
            ["settings"] = new JsonObject { ["udp"] = true },
        });
        if (_attempt.Partner is { } partner)
        {
            // The node is reached through the partner's SOCKS5 relay.
            var server = new JsonObject { ["address"] = partner.Host, ["port"] = partner.Port };
            if (partner.User is not null)
                server["users"] = new JsonArray(new JsonObject { ["user"] = partner.User, ["pass"] = partner.Pass ?? "" });
            var outbounds = config["outbounds"]!.AsArray();
            outbounds.Add(new JsonObject
            {
                ["tag"] = "partner",
                ["protocol"] = "socks",
                ["settings"] = new JsonObject { ["servers"] = new JsonArray(server) },
            });
            // Expects the node outbound to be first in the array and to already have
            // streamSettings, otherwise the null-forgiving access throws. dialerProxy makes xray
            // dial the node through the partner outbound.
            outbounds[0]!["streamSettings"]!["sockopt"] = new JsonObject { ["dialerProxy"] = "partner" };
        }
        return config.ToJsonString();
    }

    private void OnCoreLine(string? line)
    {
        if (string.IsNullOrEmpty(line)) return;
        // Lines mentioning a dial failure overwrite LastDialError, so it holds the latest one,
        // while every non-empty line still goes to the log.
        if (line.Contains("failed to dial", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("dial tcp", StringComparison.OrdinalIgnoreCase))
            LastDialError = line;
        _log?.Invoke("[xray] " + line);
    }

    private static string FindCore()
    {
        var name = OperatingSystem.IsWindows() ? "xray.exe" : "xray";
        var beside = Path.Combine(AppContext.BaseDirectory, name);
        // Without a core beside the app, the bare name is returned, leaving the lookup to PATH
        // when the process starts.
        return File.Exists(beside) ? beside : name;
    }

    private void KillQuietly()
    {
        try
        {
            // Kills the whole process tree and swallows any error, such as the process exiting in
            // between, so neither disposal nor the cancellation callback throws.
            if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
        }
        catch
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        // May run together with the lifetime callback; KillQuietly checks HasExited and ignores
        // errors.
        KillQuietly();
        _process?.Dispose();
        try
        {
            if (_configPath is not null) File.Delete(_configPath);
        }
        catch
        {
        }
        return ValueTask.CompletedTask;
    }
}
