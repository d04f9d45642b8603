using Avalonia.Controls;
using Dallazo.Desktop.ViewModels;

namespace Dallazo.Desktop.Views.Dialogs;

/// <summary>
/// Confirm / confirm with an option / error dialog for <see cref="ConfirmDialogViewModel"/>;
/// closes with the view model's answer (<c>bool?</c>).
/// </summary>
public partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ConfirmDialogViewModel vm)
            vm.CloseRequested += (_, result) => Close(result);
    }
}
