/*
 * Arranges the home view's power and cards panels, side by side when wide and stacked when narrow.
 * On mobile the constructor first moves the banners panel into the cards column; after that each
 * size change runs ApplyLayout, which rearranges the grid only when the wide-or-narrow choice
 * flips.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace CyroLin.Views;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Starts null so the first size change always applies a layout.
    /// </summary>
    private bool? _wide;

    public HomePage()
    {
        InitializeComponent();
        if (UiPlatform.IsMobile)
        {
            // На телефоне баннеры (приглашение/обновление) уходят в колонку
            // с карточками.
            var banners = this.FindControl<StackPanel>("Banners");
            var root = this.FindControl<StackPanel>("Root");
            var cards = this.FindControl<StackPanel>("CardsColumn");
            // The banners are detached from Root before being added, since a control sits in one
            // parent.
            root!.Children.Remove(banners!);
            cards!.Children.Add(banners!);
        }
        SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);
    }

    /// <summary>Широкое окно — две колонки рядом, компактное —
    /// одной колонкой.</summary>
    private void ApplyLayout(double width)
    {
        // For example, a desktop width of 800 gives columns 300 and the rest; 700 stacks cards
        // into row 1.
        var wide = UiPlatform.IsDesktop
            // Компактный кладёт колонки стопкой.
            && width >= 760;
        if (_wide == wide) return;
        _wide = wide;

        var homeGrid = this.FindControl<Grid>("HomeGrid")!;
        var powerColumn = this.FindControl<StackPanel>("PowerColumn")!;
        var cardsColumn = this.FindControl<StackPanel>("CardsColumn")!;
        homeGrid.ColumnDefinitions = wide
            ? new ColumnDefinitions("300,*")
            : new ColumnDefinitions("*");
        Grid.SetColumn(powerColumn, 0);
        Grid.SetRow(powerColumn, 0);
        Grid.SetColumn(cardsColumn, wide ? 1 : 0);
        Grid.SetRow(cardsColumn, wide ? 0 : 1);
        cardsColumn.Margin = wide ? new Thickness(24, 14, 0, 0) : new Thickness(0, 12, 0, 0);
        powerColumn.HorizontalAlignment = HorizontalAlignment.Center;
    }
}
