/*
 * Defines a user control that loads its XAML layout when constructed.
 */
namespace Dallazo.Desktop.Views.Pages.Monitor;

public class GpuTab : Avalonia.Controls.UserControl
{
    public GpuTab()
    {
        this.InitializeComponent();
    }
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
