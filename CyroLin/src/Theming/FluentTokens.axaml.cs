using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace CyroLin.Theming;

/// <summary>
/// Fluent Design tokens and VN component styles for CyroLin.
/// Code-behind is required to load XAML from the Styles directory.
/// </summary>
public class FluentTokens : ResourceDictionary
{
    /// <summary>
    /// Loads the markup whose x:Class names this type, so its brushes and control themes fill this
    /// dictionary.
    /// </summary>
    public FluentTokens()
    {
        // Must run in the constructor; without it the dictionary stays empty and every Vn resource
        // lookup fails.
        AvaloniaXamlLoader.Load(this);
    }
}
