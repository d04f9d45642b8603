using Avalonia.Controls;

namespace Dallazo.Desktop.Views;

/// <summary>
/// The main window: sidebar and page host. Closing it hides it to the tray (TrayService).
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
