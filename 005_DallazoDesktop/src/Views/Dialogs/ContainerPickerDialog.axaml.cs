using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Dialogs;

/// <summary>
/// Docker container picker. <c>DialogService</c> closes it with the picked container's ID when
/// its view model raises <c>CloseRequested</c>.
/// </summary>
public partial class ContainerPickerDialog : Window
{
    public ContainerPickerDialog()
    {
        InitializeComponent();
    }
}
