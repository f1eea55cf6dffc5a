using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace CyroLin.Theming
{
    public partial class FluentStyles : Styles
    {
        public FluentStyles()
        {
            // Loads the compiled markup paired with this class into the instance.
            AvaloniaXamlLoader.Load(this);
        }
    }
}
