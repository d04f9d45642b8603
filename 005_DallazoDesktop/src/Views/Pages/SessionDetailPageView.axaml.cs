using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages;

/// <summary>
/// The Session Summary page: one stored run's averages, its current figures, its comparison with
/// the project's earlier runs, its intra-session charts and its anomalies.
/// </summary>
public partial class SessionDetailPageView : UserControl
{
    public SessionDetailPageView() => InitializeComponent();
}
