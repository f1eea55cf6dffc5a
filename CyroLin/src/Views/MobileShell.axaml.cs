using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;

namespace CyroLin.Views;

/// <summary>
/// Shell tipo app mobile: le pagine stanno una sopra l'altra in <c>PageArea</c>
/// e se ne vede una sola alla volta, sopra una barra inferiore (NavBar). Niente
/// testate/finestre: e' un <see cref="UserControl"/>, ospitabile sia nella
/// <c>MainWindow</c> desktop sia nell'<c>ISingleViewApplicationLifetime</c>
/// di Android. La pagina iniziale <c>HomePage</c> e le tab <c>ServersPage</c>,
/// <c>SettingsPage</c> e <c>LicensePage</c> sono istanziate nello XAML e mostrate/
/// nascoste legandone la visibilita' alla tab selezionata.
/// La barra in basso e l'area pagine seguono la safe area corrente
/// dell'<see cref="IInsetsManager"/>: all'aggancio al visual tree e a ogni
/// cambio della safe area aggiorniamo gli inset.
/// </summary>
public partial class MobileShell : UserControl
{
    /// <summary>
    /// Null when the top level has no insets manager; then no safe-area padding is applied and the
    /// controls keep their XAML values.
    /// </summary>
    private IInsetsManager? _insets;

    public MobileShell()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) => AttachInsets();
        // Unsubscribing on detach keeps the insets manager from holding this shell; reattaching
        // subscribes again.
        DetachedFromVisualTree += (_, _) =>
        {
            if (_insets != null)
                _insets.SafeAreaChanged -= OnSafeAreaChanged;
            _insets = null;
        };
    }

    private void AttachInsets()
    {
        _insets = TopLevel.GetTopLevel(this)?.InsetsManager;
        if (_insets == null)
            return;
        _insets.SafeAreaChanged += OnSafeAreaChanged;
        ApplyInsets(_insets.SafeAreaPadding);
    }

    private void OnSafeAreaChanged(object? sender, SafeAreaChangedArgs e)
    {
        ApplyInsets(e.SafeAreaPadding);
    }

    private void ApplyInsets(Thickness safe)
    {
        // Bottom inset is left to NavBar so the page area does not double-pad above the bar.
        this.FindControl<Panel>("PageArea")!.Margin = new Thickness(safe.Left, safe.Top, safe.Right, 0);
        // Padding rather than margin, so the bar background extends under the system bar while its
        // tabs stay clear.
        this.FindControl<Border>("NavBar")!.Padding = new Thickness(safe.Left, 0, safe.Right, safe.Bottom);
    }
}
