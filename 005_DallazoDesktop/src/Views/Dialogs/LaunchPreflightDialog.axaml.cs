using Avalonia.Controls;
using Dallazo.Desktop.ViewModels;

namespace Dallazo.Desktop.Views.Dialogs;

/// <summary>
/// Lists a launch's pre-flight issues; closes with the <see cref="PreflightDialogResult"/> picked.
/// </summary>
public partial class LaunchPreflightDialog : Window
{
    public LaunchPreflightDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is LaunchPreflightDialogViewModel vm)
            vm.CloseRequested += (_, result) => Close(result);
    }
}
