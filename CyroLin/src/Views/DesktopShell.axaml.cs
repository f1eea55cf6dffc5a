using Avalonia.Controls;

namespace CyroLin.Views
{
    public partial class DesktopShell : UserControl
    {
        public DesktopShell()
        {
            InitializeComponent(true);
            SizeChanged += (_, e) =>
            {
                // Below 860 wide the nav pane shrinks to 52, and the compact class lets styles
                // restyle its contents.
                bool compact = e.NewSize.Width < 860;
                NavPane.Width = compact ? 52 : 232;
                NavPane.Classes.Set("compact", compact);
            };
        }
    }
}
