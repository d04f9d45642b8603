/*
 * Avalonia user control that loads its paired XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Dallazo.Desktop.Views.Pages.SessionDetail;

/// <summary>
/// Code-behind for SpikeIntervalsSection.axaml.
/// </summary>
public class SpikeIntervalsSection : UserControl
{
    public SpikeIntervalsSection()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
