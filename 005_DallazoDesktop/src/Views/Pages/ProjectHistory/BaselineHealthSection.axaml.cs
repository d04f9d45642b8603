using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages.ProjectHistory;

public partial class BaselineHealthSection : UserControl
{
    public BaselineHealthSection()
    {
        // Loads the paired XAML; its bindings read the history page's view model.
        InitializeComponent();
    }
}
