/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace CyroLin.Views
{
    public partial class ServersPage : UserControl
    {
        public ServersPage()
        {
            InitializeComponent();
        }
    }
}
