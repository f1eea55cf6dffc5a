// STAND-INS for the OS routing table and TUN adapters. This program sets no OS routes and creates
// no adapters (the system VPN tunnel carries the traffic), so start-up cleanup finds nothing to
// remove. They never throw.
namespace CyroLin.Tunnel.Tun;

public static class WindowsRouting
{
    public static void CleanupStaleRoutes()
    {
    }
}

public static class LinuxRouting
{
    public static void CleanupStaleRoutes()
    {
    }
}

public static class WindowsTunDevice
{
    public static void CleanupOrphanedAdapters(Action<string> log)
    {
    }

    public static void CloseAllOnProcessExit()
    {
    }
}
