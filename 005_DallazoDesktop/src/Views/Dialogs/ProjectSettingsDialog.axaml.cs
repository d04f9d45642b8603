using Avalonia.Controls;
using Dallazo.Desktop.ViewModels;

namespace Dallazo.Desktop.Views.Dialogs;

/// <summary>
/// Project settings dialog for <see cref="ProjectSettingsViewModel"/>; closes itself with the saved
/// project (null on cancel) when the view model raises <c>CloseRequested</c>, and releases the view
/// model's gate subscription once closed.
/// </summary>
public partial class ProjectSettingsDialog : Window
{
    public ProjectSettingsDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ProjectSettingsViewModel vm)
        {
            vm.CloseRequested += (_, project) => Close(project);
            Closed += (_, _) => vm.Cleanup();
        }
    }
}
