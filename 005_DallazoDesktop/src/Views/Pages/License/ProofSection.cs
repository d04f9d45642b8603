/*
 * Builds the Licence page's comparison table in code each time the data context changes. Features
 * from the page's Free and Pro lists are merged, ordered by ProofIndex and laid out in a grid with
 * a header row and then one row per feature. Column 0 holds the feature text, column 1 the Free
 * mark and column 2 the Pro mark. Header text and brushes are bound as dynamic resources, so they
 * follow resource changes such as a theme switch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Dallazo.Desktop.ViewModels.Pages;
using Icon = Projektanker.Icons.Avalonia.Icon;

namespace Dallazo.Desktop.Views.Pages.License;

/// <summary>
/// The Licence page's feature comparison: one row per proof feature (in ProofIndex order) with
/// what each plan gives, built from the page's <see cref="LicensePageViewModel"/>.
/// </summary>
public sealed class ProofSection : UserControl
{
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other data context, null included, clears the content; a new LicensePageViewModel
        // rebuilds the whole card rather than updating the old one.
        Content = DataContext is LicensePageViewModel page ? Build(page) : null;
    }

    private static Control Build(LicensePageViewModel page)
    {
        // OrderBy is a stable sort, so features that share a ProofIndex keep the Free-then-Pro
        // order that Concat gives them.
        var features = page.FreeProofFeatures.Concat(page.ProProofFeatures).OrderBy(f => f.ProofIndex).ToList();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,110,110") };
        // The loop runs Count + 1 times: row 0 holds the headers and feature i goes in row i + 1,
        // so 5 features give 6 rows.
        for (var i = 0; i <= features.Count; i++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        Add(grid, Header("License_Free_Name"), 0, 1);
        Add(grid, Header("License_Pro_Name"), 0, 2);
        for (var i = 0; i < features.Count; i++)
        {
            var feature = features[i];
            Add(grid, new TextBlock { Text = feature.Text, FontSize = 12.5, Margin = new Thickness(0, 8), VerticalAlignment = VerticalAlignment.Center }, i + 1, 0);
            // The Free column shows a check only for features not marked Pro; the Pro column
            // always shows one.
            Add(grid, Mark(!feature.IsPro), i + 1, 1);
            Add(grid, Mark(true), i + 1, 2);
        }

        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(24, 16),
            Child = grid,
        };
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorderBrush"));
        return card;
    }

    private static TextBlock Header(string key)
    {
        var text = new TextBlock { FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
        // The key names a resource, not literal text, so the header reads whatever that resource
        // currently holds.
        text.Bind(TextBlock.TextProperty, new DynamicResourceExtension(key));
        return text;
    }

    /// <summary>A check where the plan has the feature, a dash where it hasn't.</summary>
    private static Icon Mark(bool included)
    {
        var icon = new Icon
        {
            Value = included ? "fa-solid fa-check" : "fa-solid fa-minus",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(ForegroundProperty, new DynamicResourceExtension(included ? "SuccessBrush" : "TextMutedBrush"));
        return icon;
    }

    /// <summary>
    /// The attached Row and Column values are set before the control is added to the grid's
    /// children.
    /// </summary>
    private static void Add(Grid grid, Control control, int row, int column)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }
}
