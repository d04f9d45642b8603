// Stand-in for Projektanker.Icons.Avalonia's Icon control, which the registry here does not serve.
// It knows no glyphs: whatever Value names ("fa-solid fa-cubes", ...), it draws a blank placeholder
// box of its size (FontSize square, or Width/Height when set) outlined in its Foreground.
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia;

/// <summary>An icon named by <see cref="Value"/>, drawn as a placeholder box.</summary>
public class Icon : TemplatedControl
{
    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(Value));

    static Icon()
    {
        AffectsRender<Icon>(ValueProperty, ForegroundProperty);
        AffectsMeasure<Icon>(FontSizeProperty);
    }

    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(FontSize, FontSize);

    public override void Render(DrawingContext context)
    {
        var side = Math.Min(Bounds.Width, Bounds.Height);
        if (side <= 1) return;
        var box = new Rect((Bounds.Width - side) / 2, (Bounds.Height - side) / 2, side, side).Deflate(0.5);
        context.DrawRectangle(null, new Pen(Foreground ?? Brushes.Gray, 1), box, 2, 2);
    }
}
