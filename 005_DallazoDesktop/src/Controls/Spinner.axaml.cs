/*
 * A user control that loads its markup when constructed and exposes a Size value that styles or
 * bindings can set.
 */
using Avalonia.Controls;
using Avalonia;

namespace Dallazo.Desktop.Controls;

public partial class Spinner : UserControl
{
    /// <summary>
    /// Size falls back to 14 when no style, binding or local value sets it.
    /// </summary>
    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<Spinner, double>(nameof(Size), 14);

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public Spinner()
    {
        InitializeComponent();
    }
}
