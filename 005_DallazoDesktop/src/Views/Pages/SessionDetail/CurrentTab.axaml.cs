using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Data;
using Avalonia.Media;

namespace Dallazo.Desktop.Views.Pages.SessionDetail;

/// <summary>
/// Current-session render of the Session Detail page: the live tracked
/// aggregates, read-only, laid out as resource cards.
///
/// The GPU card and the launch-duration card hide, together with their
/// grid column, when the underlying data was never tracked; the peak
/// sub-rows hide the same way.
/// </summary>
public partial class CurrentTab : UserControl
{
    /// <summary>
    /// Loads the compiled AXAML layout and bindings; without this call the tab shows no content.
    /// </summary>
    public CurrentTab() => InitializeComponent();
}
