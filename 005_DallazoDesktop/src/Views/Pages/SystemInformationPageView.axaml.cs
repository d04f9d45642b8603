using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages;

/// <summary>
/// The System information page (SystemInformationPageViewModel): OS, CPU, memory and board, and
/// the machine's GPUs, disks, displays and temperature sensors.
/// </summary>
public partial class SystemInformationPageView : UserControl
{
    public SystemInformationPageView()
    {
        InitializeComponent();
    }
}
