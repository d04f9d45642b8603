using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages.ProjectHistory;

public partial class BranchComparisonCard : UserControl
{
    public BranchComparisonCard()
    {
        // Loads the paired XAML; its bindings read the history page's view model.
        InitializeComponent();
    }
}
