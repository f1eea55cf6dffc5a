/*
 * Starts the desktop app. On Linux, when run under pkexec or sudo, it first points HOME at the
 * invoking user's home. It then either launches a demo build directly or takes a machine-wide
 * mutex so only one instance runs, and a second instance signals the first over a named pipe whose
 * listener thread raises the main window. The owning instance registers crash and exit hooks that
 * log, send a disconnect through the main view model and close TUN adapters. It also clears stale
 * routes, wires Windows DPAPI key wrapping into StorageEncryption, and runs Avalonia before
 * releasing the mutex.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using CyroLin.Services;
using CyroLin.Services.Xray;
using CyroLin.Tunnel.Tun;
using CyroLin.ViewModels;

namespace CyroLin.Desktop;

internal sealed class Program
{
    /// <summary>
    /// Owned by the first instance for the whole run and released in Main's finally block.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    private const string ShowWindowPipe = "CyroLinDesktopShowWindow";

    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before DebugHooks and every later path lookup, so data and settings resolve under
        // the invoking user rather than root.
        RedirectDataDirToInvokingUser();

        DebugHooks.InitFromEnvironment();
        // Demo mode skips the mutex, the pipe listener, the crash hooks and route cleanup.
        if (DebugHooks.IsDemo)
        {
            App.PlatformServicesConfigurator = services =>
            {
                services.AddSingleton<INotificationService, DesktopNotificationService>();
                services.AddSingleton<IAppleVpnController, VpnHostStandIn>();
            };
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            return;
        }

        // The Global\ prefix lets the mutex be seen across Windows sessions. created is false when
        // another process already owns it.
        _singleInstanceMutex = new Mutex(true, "Global\\CyroLinDesktopSingleInstance", out bool created);
        if (!created)
        {
            SignalExistingInstance();
            return;
        }

        StartShowWindowListener();

        AppDomain.CurrentDomain.UnhandledException += (_, e) => { LogCrash("UnhandledException", e.ExceptionObject as Exception); NotifyServerDisconnect(); CloseTunAdapters(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { NotifyServerDisconnect(); CloseTunAdapters(); };
        // SetObserved stops a logged task fault from escalating further.
        TaskScheduler.UnobservedTaskException += (_, e) => { LogCrash("UnobservedTaskException", e.Exception); e.SetObserved(); };

        try
        {
            // Routes left by an earlier run are removed before the UI can start a new tunnel.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                WindowsRouting.CleanupStaleRoutes();
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                LinuxRouting.CleanupStaleRoutes();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                _ = Task.Run(() => WindowsTunDevice.CleanupOrphanedAdapters(_ => { }));

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // CurrentUser scope ties wrapped keys to the Windows account running the app.
                StorageEncryption.ProtectKey = key =>
                    ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
                StorageEncryption.UnprotectKey = wrapped =>
                    ProtectedData.Unprotect(wrapped, null, DataProtectionScope.CurrentUser);
            }

            App.PlatformServicesConfigurator = services =>
            {
                services.AddSingleton<INotificationService, DesktopNotificationService>();
                services.AddSingleton<IAppleVpnController, VpnHostStandIn>();
            };
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Only the owning instance reaches this, since the demo and second-instance paths
            // return before the try.
            _singleInstanceMutex.ReleaseMutex();
            _singleInstanceMutex.Dispose();
        }
    }

    private static void RedirectDataDirToInvokingUser()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return;

        string? uidStr = Environment.GetEnvironmentVariable("PKEXEC_UID")
                      ?? Environment.GetEnvironmentVariable("SUDO_UID");
        // An unset, empty or 0 uid means the invoker was root or is unknown, so HOME is left
        // alone.
        if (string.IsNullOrEmpty(uidStr) || uidStr == "0")
            return;

        try
        {
            string? home = null;
            // Fields are name:password:uid:gid:gecos:home:shell, so a line like
            // "u:x:1000:1000::/home/u:/bin/sh" with uid 1000 yields /home/u.
            foreach (var line in File.ReadLines("/etc/passwd"))
            {
                var parts = line.Split(':');
                if (parts.Length >= 6 && parts[2] == uidStr)
                {
                    home = parts[5];
                    break;
                }
            }

            if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
            {
                Environment.SetEnvironmentVariable("HOME", home);
                // Cleared so XDG directories fall back to their defaults under the new HOME.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
                Environment.SetEnvironmentVariable("XDG_CACHE_HOME", null);
            }
        }
        catch
        {
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    private static void SignalExistingInstance()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", ShowWindowPipe, PipeDirection.Out);
            // Waits up to 2000 ms. Any failure is swallowed and this instance simply exits.
            client.Connect(2000);
            client.WriteByte(1);
            client.Flush();
        }
        catch
        {
        }
    }

    private static void StartShowWindowListener()
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // Each server instance handles one client, so the loop builds a fresh pipe for
                    // every signal.
                    using var server = new NamedPipeServerStream(ShowWindowPipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None);
                    server.WaitForConnection();
                    server.ReadByte();
                    // The byte's value is ignored. The window raise is posted because this thread
                    // cannot touch UI objects.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => (Application.Current as App)?.BringMainWindowToFront());
                }
                catch
                {
                    // Pausing avoids a tight spin if pipe creation keeps failing.
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Name = "CyroLinShowWindowListener" }.Start();
    }

    private static void LogCrash(string source, Exception? ex)
    {
        try
        {
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyroLin", "logs");
            Directory.CreateDirectory(logDir);
            string logPath = Path.Combine(logDir, "crash.log");
            // Appends one UTC-stamped line per crash. A null exception leaves the text after the
            // colon empty.
            string line = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}] {source}: {ex}\n";
            File.AppendAllText(logPath, line);
        }
        catch
        {
        }
    }

    private static void CloseTunAdapters()
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                WindowsTunDevice.CloseAllOnProcessExit();
        }
        catch
        {
        }
    }

    private static void NotifyServerDisconnect()
    {
        try
        {
            var vm = (Application.Current as App)?.MainViewModel;
            if (vm is null)
                return;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Exit handlers cannot await, so this blocks, bounded by the 2-second token.
            vm.SendDisconnectAsync(cts.Token).GetAwaiter().GetResult();
        }
        catch
        {
        }
    }
}
