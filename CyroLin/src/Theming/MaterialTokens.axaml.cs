/*
 * A resource dictionary that fills itself from its compiled XAML when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CyroLin.Theming;

public class MaterialTokens : ResourceDictionary
{
    public MaterialTokens()
    {
        // Populates this dictionary's resources from the markup compiled for this class.
        AvaloniaXamlLoader.Load(this);
    }
}
