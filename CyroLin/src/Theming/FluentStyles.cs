using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace CyroLin.Theming
{
    public partial class FluentStyles : Styles
    {
        public FluentStyles()
        {
            // The styles are built in code (FluentStyles.Rules.cs); there is no paired markup.
            BuildStyles(this);
        }
    }
}
