using Avalonia.Controls;
using Dallazo.Desktop.ViewModels;

namespace Dallazo.Desktop.Views.Dialogs;

/// <summary>
/// The new-project editor; closes with the saved <c>Project</c>, or null when cancelled.
/// </summary>
public partial class ProjectEditorDialog : Window
{
    public ProjectEditorDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ProjectEditorViewModel vm)
            vm.CloseRequested += (_, project) => Close(project);
    }
}
