/*
 * Keeps the main window's background in step with its transparency level and theme, and decides
 * what closing the window does. The backdrop is refreshed when the window opens, when the theme
 * changes and whenever the actual transparency level changes. A close either shuts down the
 * desktop lifetime or, when the view model asks to minimize to tray on a system other than Linux,
 * is cancelled, hides the window and sends a notification. AllowExit sets a flag that lets the
 * next close go through unchanged.
 */
using System;
using Avalonia.Controls;
using Avalonia;

namespace CyroLin.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by AllowExit or the exit path; once true, OnClosing stops intercepting closes.
        /// </summary>
        private bool _isExiting;

        public MainWindow()
        {
            InitializeComponent();

            ActualThemeVariantChanged += (_, _) => UpdateBackdrop();
            Opened += (_, _) => UpdateBackdrop();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ActualTransparencyLevelProperty)
            {
                UpdateBackdrop();
            }
        }

        /// <summary>
        /// Mica and acrylic blur need a transparent background so the system effect shows through;
        /// any other level takes the theme's solid brush, and if that resource isn't found the
        /// background is left as it was.
        /// </summary>
        private void UpdateBackdrop()
        {
            var level = ActualTransparencyLevel;
            if (level == WindowTransparencyLevel.Mica || level == WindowTransparencyLevel.AcrylicBlur)
            {
                Background = Avalonia.Media.Brushes.Transparent;
            }
            else
            {
                if (this.TryFindResource("VnWindowSolidBrush", ActualThemeVariant, out var val) && val is Avalonia.Media.IBrush brush)
                {
                    Background = brush;
                }
            }
        }

        public void AllowExit()
        {
            _isExiting = true;
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (_isExiting)
            {
                base.OnClosing(e);
                return;
            }

            if (DataContext is not ViewModels.MainViewModel)
            {
                // Not the main app window — close and shut down
                base.OnClosing(e);
                if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lt)
                    lt.Shutdown();
                return;
            }

            // Exit the application unless MinimizeToTray is set (always exit on Linux).
            if (DataContext is ViewModels.MainViewModel vmExit && (!vmExit.MinimizeToTray || OperatingSystem.IsLinux()))
            {
                // Marks the window as exiting so any later close of this window passes straight
                // through.
                _isExiting = true;
                base.OnClosing(e);
                if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lt)
                    lt.Shutdown();
                return;
            }

            // Minimize to tray on client app close.
            e.Cancel = true;
            Hide(); // Hide the window

            if (DataContext is ViewModels.MainViewModel vm)
            {
                var l = vm.Loc;
                vm.SendNotification(l["Notify_MinimizedTitle"], l["Notify_MinimizedMessage"], false);
            }

            base.OnClosing(e);
        }
    }
}
