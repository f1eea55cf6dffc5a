using Avalonia.Controls;

namespace CyroLin.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Platform message dialog (title, text), set by platform code; null where the platform shows none.
    /// </summary>
    public static Func<string, string, Task>? PlatformMessageDialog { get; set; }
}
