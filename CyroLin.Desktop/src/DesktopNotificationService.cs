using System.Diagnostics;
using CyroLin.Services;

namespace CyroLin.Desktop;

/// <summary>
/// Desktop notifications: <c>notify-send</c> on Linux where it is installed; otherwise the notice
/// goes to the app log.
/// </summary>
public sealed class DesktopNotificationService : INotificationService
{
    public void ShowNotification(string title, string message)
    {
        if (OperatingSystem.IsLinux())
        {
            try
            {
                var start = new ProcessStartInfo("notify-send") { UseShellExecute = false };
                start.ArgumentList.Add("--app-name=CyroLin");
                start.ArgumentList.Add(title);
                start.ArgumentList.Add(message);
                using var process = Process.Start(start);
                return;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // notify-send is not installed.
            }
        }
        DesktopDebugLog.Write("Notify", $"{title}: {message}");
    }
}
