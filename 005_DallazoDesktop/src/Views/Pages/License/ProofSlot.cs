using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Icon = Projektanker.Icons.Avalonia.Icon;

namespace Dallazo.Desktop.Views.Pages.License;

/// <summary>
/// The mark in front of a plan card's feature line: the feature at <see cref="ProofIndex"/> is part
/// of the plan. Its glyph scales to the slot's size.
/// </summary>
public sealed class ProofSlot : UserControl
{
    public static readonly StyledProperty<int> ProofIndexProperty =
        AvaloniaProperty.Register<ProofSlot, int>(nameof(ProofIndex));

    public ProofSlot()
    {
        var mark = new Icon
        {
            Value = "fa-solid fa-circle-check",
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        mark.Bind(ForegroundProperty, new DynamicResourceExtension("SuccessBrush"));
        Content = mark;
    }

    public int ProofIndex
    {
        get => GetValue(ProofIndexProperty);
        set => SetValue(ProofIndexProperty, value);
    }
}
