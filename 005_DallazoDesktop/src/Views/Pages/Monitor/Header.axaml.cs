/*
 * Avalonia user control that loads its paired XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Dallazo.Desktop.Views.Pages.Monitor;

public class Header : UserControl
{
    public Header() => InitializeComponent();

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
