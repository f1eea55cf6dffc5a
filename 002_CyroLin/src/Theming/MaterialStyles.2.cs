using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Svg.Skia;

namespace CyroLin.Theming;

public partial class MaterialStyles : Styles
{
    /// <summary>
    /// Styles come only from the paired markup file; all brushes resolve through dynamic theme
    /// resources.
    /// </summary>
    public MaterialStyles()
    {
        // Must run before use, or the markup styles are never attached.
        AvaloniaXamlLoader.Load(this);
    }
}
