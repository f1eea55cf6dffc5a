using Avalonia.Controls;

namespace CyroLin.Views;

public partial class LegalAgreementWindow : Window
{
    /// <summary>
    /// Stays false until AllowClose runs, so any close before then quits the app.
    /// </summary>
    private bool _accepted;

    public LegalAgreementWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Call this before Close() once the agreement is accepted; otherwise OnClosing treats the
    /// close as a refusal and shuts down the application.
    /// </summary>
    public void AllowClose()
    {
        _accepted = true;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (!_accepted)
        {
            // Closing the agreement window without accepting quits the app
            // rather than proceeding to the rest of the UI.
            (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                ?.Shutdown();
        }
    }
}
