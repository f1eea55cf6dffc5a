namespace CyroLin.Views;

public partial class SettingsPage : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Loads this screen's markup so its controls exist once construction finishes.
    /// </summary>
    public SettingsPage() => InitializeComponent(true);
}
