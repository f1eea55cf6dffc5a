/*
 * Loads the XAML-defined Material styles into this Styles collection.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace CyroLin.Theming;

public partial class MaterialStyles : Styles
{
    public MaterialStyles()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
