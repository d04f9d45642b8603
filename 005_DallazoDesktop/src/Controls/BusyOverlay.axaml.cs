using Avalonia.Controls;

namespace Dallazo.Desktop.Controls;

/// <summary>
/// A dimmed layer with a spinner laid over a page while it loads; the page binds its
/// <c>IsVisible</c> to the view model's <c>IsBusy</c>.
/// </summary>
public partial class BusyOverlay : UserControl
{
    public BusyOverlay()
    {
        InitializeComponent();
    }
}
