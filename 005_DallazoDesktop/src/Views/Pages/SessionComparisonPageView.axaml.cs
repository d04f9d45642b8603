using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages;

/// <summary>
/// The Session comparison page: pick runs of a project, compare them, and read the per-metric
/// cards, spike cards, verdict and chart.
/// </summary>
public partial class SessionComparisonPageView : UserControl
{
    public SessionComparisonPageView() => InitializeComponent();
}
