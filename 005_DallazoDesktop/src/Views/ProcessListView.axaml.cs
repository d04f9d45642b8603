using Avalonia.Controls;

namespace Dallazo.Desktop.Views;

/// <summary>The attached session's processes, busiest first.</summary>
public partial class ProcessListView : UserControl
{
    public ProcessListView() => InitializeComponent();
}
