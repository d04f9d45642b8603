using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages;

/// <summary>
/// The Dashboard page (DashboardPageViewModel): title and the stats row.
/// </summary>
public partial class DashboardPageView : UserControl
{
    public DashboardPageView()
    {
        InitializeComponent();
    }
}
