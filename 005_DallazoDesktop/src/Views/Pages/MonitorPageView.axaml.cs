using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages;

/// <summary>
/// The Monitor page: header, live stats row and the CPU, RAM, Network, Disk, GPU, Processes and
/// Output tabs of the attached session; the empty state while the project is not running.
/// </summary>
public partial class MonitorPageView : UserControl
{
    public MonitorPageView() => InitializeComponent();
}
