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
                var navPane = this.FindControl<DockPanel>("NavPane");
                bool compact = e.NewSize.Width < 860;
                navPane!.Width = compact ? 52 : 232;
                navPane.Classes.Set("compact", compact);
            };
        }
    }
}
