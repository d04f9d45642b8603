using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages.ProjectHistory;

public partial class LongTermTrendCard : UserControl
{
    public LongTermTrendCard()
    {
        // Loads the paired XAML; its bindings read the history page's view model.
        InitializeComponent();
    }
}
