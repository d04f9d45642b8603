using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace Dallazo.Desktop.Controls;

// Code-behind for the local InfoRow component: loads the XAML layout and
// adds the styled-property plumbing plus the converters the XAML uses.
public class InfoRow : UserControl
{
    /// <summary>
    /// Set by InitializeComponent. It is null when the name scope has no element named Root.
    /// </summary>
    internal UserControl? Root;

    public InfoRow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// HasContent and IsBlank are exact complements, so exactly one of the two value text blocks
    /// shows. Null, empty or whitespace-only values show the dash.
    /// </summary>
    public static readonly FuncValueConverter<string?, bool> HasContent =
        new(s => !string.IsNullOrWhiteSpace(s));
    public static readonly FuncValueConverter<string?, bool> IsBlank =
        new(s => string.IsNullOrWhiteSpace(s));

    /// <summary>
    /// Loads the XAML and looks up the named root element.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        Root = this.FindNameScope()?.Find<UserControl>("Root");

    }
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<InfoRow, string?>(nameof(Label));

    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<InfoRow, string?>(nameof(Value));

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
}
