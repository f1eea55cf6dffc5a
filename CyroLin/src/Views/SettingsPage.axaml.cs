using Avalonia.Controls;
using CyroLin.Models;
using CyroLin.Services;
using CyroLin.ViewModels;

namespace CyroLin.Views;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Loads this screen's markup so its controls exist once construction finishes.
    /// </summary>
    public SettingsPage() => InitializeComponent(true);
}
