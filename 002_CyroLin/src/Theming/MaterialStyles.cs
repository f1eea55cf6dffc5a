using Avalonia;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;

namespace CyroLin.Theming;

public partial class MaterialStyles : Styles
{
    public MaterialStyles()
    {
        // Populates this style set from its paired XAML; without it, the set stays empty.
        AvaloniaXamlLoader.Load(this);
    }
}
