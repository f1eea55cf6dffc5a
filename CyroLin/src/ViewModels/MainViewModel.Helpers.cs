/*
 * Shared constants and small helpers for the main view model: status brushes, theme names, timing
 * intervals, a ping score, a current-host check and tagged bootstrap logging.
 */
using System;
using Avalonia.Media;
using CyroLin.Models;

namespace CyroLin.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        private static readonly TimeSpan PingFreshness = TimeSpan.FromSeconds(60);

        private static readonly IBrush _brushOnline = new SolidColorBrush(Color.Parse("#FF00E676"));
        private static readonly IBrush _brushRestricted = new SolidColorBrush(Color.Parse("#FFFFFFFF"));
        private static readonly IBrush _brushOffline = new SolidColorBrush(Color.Parse("#FFFF5252"));
        private static readonly IBrush _brushUnknown = new SolidColorBrush(Color.Parse("#99FFFFFF"));


        private static readonly string[] ThemeValues = ["", "Light", "Dark"];
        private static readonly TimeSpan UpdateWatchInterval = TimeSpan.FromMinutes(60);
        private static readonly TimeSpan NetworkProbeWait = TimeSpan.FromSeconds(2);

        // 0 — хороший пинг, 1 — средний, 2 — плохой, 3 — пинг неизвестен.
        internal static int PingToScore(int? ping)
        {
            if (!ping.HasValue) return 3;
            int value = ping.Value;
            // Boundaries are exclusive, so 100 ms scores 0, 150 ms scores 1, 220 ms still scores 1
            // and 221 ms scores 2.
            if (value > 220) return 2;
            if (value > 100) return 1;
            return 0;
        }

        /// <summary>
        /// Host comparison ignores case, and with no last transport it matches only a null host.
        /// </summary>
        private bool IsCurrentHost(ServerConnectionInfo c)
            => string.Equals(c.Host, _xrayService.LastTransport?.Host, StringComparison.OrdinalIgnoreCase);

        internal static void LogBootstrap(string m) => DebugLog("[Партнёр-bootstrap] " + m);
    }
}
