/*
 * Builds a 32-pixel-high custom title bar: a transparent panel that starts a window move on a
 * left-button press, with minimize and close buttons on the right. The buttons and the drag both
 * look up the enclosing Window only when they are used. Until the bar sits inside a window,
 * pressing or clicking it does nothing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace CyroLin.Views;

/// <summary>
/// Title bar of the chromeless windows: a drag area with the minimize and close caption buttons.
/// </summary>
public class WindowTitleBar : UserControl
{
    public WindowTitleBar()
    {
        Height = 32;
        var minimize = CaptionButton("—", w => w.WindowState = WindowState.Minimized);
        var close = CaptionButton("✕", w => w.Close());
        close.Classes.Add("close");

        Content = new Panel
        {
            // A transparent background makes the whole bar hit-testable for dragging.
            Background = Brushes.Transparent,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { minimize, close },
                },
            },
        };

        PointerPressed += (_, e) =>
        {
            // Only the left button starts a drag. BeginMoveDrag takes this press event, so it has
            // to be called from inside the handler.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                this.FindAncestorOfType<Window>()?.BeginMoveDrag(e);
        };
    }

    private Button CaptionButton(string glyph, Action<Window> action)
    {
        var button = new Button
        {
            Content = glyph,
            Width = 46,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        button.Classes.Add("caption");
        button.Click += (_, _) =>
        {
            // A bar that is not yet in a window's visual tree finds no ancestor, and the click is
            // then ignored rather than throwing.
            if (this.FindAncestorOfType<Window>() is { } window) action(window);
        };
        return button;
    }
}
