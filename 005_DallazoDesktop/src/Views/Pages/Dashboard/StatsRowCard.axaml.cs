using Avalonia.Controls;
using Avalonia.Collections;

namespace Dallazo.Desktop.Views.Pages.Dashboard;

/// <summary>
/// Unified dashboard stats row:
/// ONE card with four columns separated by vertical hairline dividers.
/// </summary>
public partial class StatsRowCard : UserControl
{
    public StatsRowCard()
    {
        // Builds the XAML layout; values bind by name to the inherited DataContext.
        InitializeComponent();
    }
}
