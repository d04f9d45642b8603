/*
 * Builds the project-history screen's styles and appends them to the Styles collection passed in.
 * Local helpers build class-based selectors, setters and dynamic-resource references, and Add
 * turns each selector with its setters into one Style. Call order matters: when matching styles
 * conflict, Avalonia lets the later one win, so state variants such as alternate, :pointerover,
 * :selected, :disabled and prominent come after their base styles. Colours come from resource keys
 * looked up at runtime, while sizes, paddings and radii are fixed here. The pill list and page
 * buttons also reach into control templates to style the ContentPresenter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class AppStyles
    {
        /// <summary>
        /// Each call adds one Style per Add below to the caller's collection. Calling it twice on
        /// the same collection appends a second full set.
        /// </summary>
        public static void PopulateProjectHistory(IServiceProvider serviceProvider, Styles styles)
        {
            // Chaining from a null selector starts a new chain with no parent, so the result
            // matches any element of type T with that class anywhere in the tree. For example,
            // Of<Border>("trend-chip") is Border.trend-chip.
            Selector Of<T>(string className) where T : StyledElement
                => ((Selector)null).OfType<T>().Class(className);

            // The value goes in as object, so numbers are written as double literals such as 8d to
            // match the double-typed properties they set.
            Setter Set(AvaloniaProperty property, object value) => new Setter(property, value);

            // A DynamicResourceExtension used as a setter value looks up the key from the styled
            // element's resource scope. It follows later changes to that resource, so swapping a
            // resource brush restyles these controls without rebuilding the styles.
            DynamicResourceExtension Res(string key) => new DynamicResourceExtension(key);

            // Setters are added in the order given; if two setters in one style target the same
            // property, the later one wins.
            void Add(Selector selector, params Setter[] setters)
            {
                var style = new Style { Selector = selector };
                foreach (var setter in setters)
                {
                    style.Setters.Add(setter);
                }
                // Appending rather than inserting is what makes the later Add calls override
                // earlier ones.
                styles.Add(style);
            }

            // Descendant matches ListBoxItems at any depth under a ListBox with the history-pills
            // class, so the items need not be direct children.
            Selector PillItem() => Of<ListBox>("history-pills").Descendant().OfType<ListBoxItem>();

            // A corner radius far larger than any chip height gives fully rounded pill ends.
            // Thickness(8, 3) means 8 on the left and right and 3 on the top and bottom.
            Add(Of<Border>("trend-chip"),
                Set(Border.CornerRadiusProperty, new CornerRadius(999)),
                Set(Decorator.PaddingProperty, new Thickness(8, 3)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // The BoxShadow string reads as x offset, y offset, blur, spread and an #AARRGGBB
            // colour.
            Add(Of<Border>("history-chart-card"),
                Set(Border.BackgroundProperty, Res("CardBackgroundBrush")),
                Set(Border.BorderBrushProperty, Res("CardBorderBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(14)),
                Set(Decorator.PaddingProperty, new Thickness(22, 18)),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("0 1 2 0 #260F172A")));

            Add(Of<StackPanel>("section-head"),
                Set(StackPanel.OrientationProperty, Orientation.Horizontal),
                Set(StackPanel.SpacingProperty, 8d),
                Set(Layoutable.MarginProperty, new Thickness(0, 4, 0, 2)));

            Add(Of<TextBlock>("chart-card-title"),
                Set(TextBlock.FontSizeProperty, 13d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.LetterSpacingProperty, 0.4),
                Set(TextBlock.ForegroundProperty, Res("TextPrimaryBrush")));

            // Uses the MonoFonts family, as do the other value-style text blocks below, so digits
            // line up across changing numbers.
            Add(Of<TextBlock>("chart-card-summary"),
                Set(TextBlock.FontFamilyProperty, new FontFamily(MonoFonts)),
                Set(TextBlock.FontSizeProperty, 13d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.ForegroundProperty, Res("TextSecondaryBrush")));

            Add(Of<TextBlock>("chart-date-label"),
                Set(TextBlock.FontSizeProperty, 10d),
                Set(TextBlock.FontWeightProperty, FontWeight.Medium),
                Set(TextBlock.ForegroundProperty, Res("TextMutedBrush")),
                Set(TextBlock.LetterSpacingProperty, 0.4));

            // Thickness(0, 0, 0, 1) draws only a bottom border, so stacked rows share a single
            // divider line between them.
            Add(Of<Border>("session-row"),
                Set(Border.BackgroundProperty, Res("CardBackgroundBrush")),
                Set(Border.BorderBrushProperty, Res("DividerBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                Set(Decorator.PaddingProperty, new Thickness(16, 12)));

            // This requires both the session-row and alternate classes. Because it comes after the
            // base row style, its background replaces CardBackgroundBrush on those rows.
            Add(Of<Border>("session-row").Class("alternate"),
                Set(Border.BackgroundProperty, Res("SurfaceMuted")));

            // Starting with a colon makes this a pseudo-class that Avalonia sets on its own while
            // the pointer is over the element. Placed after the alternate style, hover overrides
            // striping.
            Add(Of<Border>("session-row").Class(":pointerover"),
                Set(Border.BackgroundProperty, Res("CardHoverBrush")),
                Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));

            Add(Of<Border>("session-header"),
                Set(Border.BackgroundProperty, Res("HeaderBackgroundBrush")),
                Set(Border.BorderBrushProperty, Res("DividerBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                Set(Decorator.PaddingProperty, new Thickness(16, 11)));

            Add(Of<TextBlock>("session-header-cell"),
                Set(TextBlock.FontSizeProperty, 10d),
                Set(TextBlock.FontWeightProperty, FontWeight.Bold),
                Set(TextBlock.LetterSpacingProperty, 0.8),
                Set(TextBlock.ForegroundProperty, Res("TextMutedBrush")),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // The top-only border separates the pagination strip from the rows above it.
            Add(Of<Border>("session-pagination"),
                Set(Border.BackgroundProperty, Res("CardBackgroundBrush")),
                Set(Border.BorderBrushProperty, Res("DividerBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                Set(Decorator.PaddingProperty, new Thickness(16, 10)));

            Add(Of<Button>("page-nav-btn"),
                Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                Set(TemplatedControl.BorderBrushProperty, Res("CardBorderBrush")),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                Set(TemplatedControl.PaddingProperty, new Thickness(10, 6)),
                Set(TemplatedControl.FontSizeProperty, 12d),
                Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                Set(TemplatedControl.ForegroundProperty, Res("TextSecondaryBrush")),
                Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));

            // This styles the presenter named PART_ContentPresenter inside the button's template,
            // not the button itself. If the active template has no part with that name and type,
            // the style matches nothing.
            Add(Of<Button>("page-nav-btn").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Res("CardHoverBrush")),
                Set(ContentPresenter.BorderBrushProperty, Res("AccentBrush")),
                Set(ContentPresenter.CornerRadiusProperty, new CornerRadius(8)));

            // :disabled is set when the button cannot be used, for example when its command cannot
            // run, and this dims the whole button visual.
            Add(Of<Button>("page-nav-btn").Class(":disabled"),
                Set(Visual.OpacityProperty, 0.4));

            // Left alignment keeps the chip as wide as its text instead of stretching it across
            // the cell.
            Add(Of<Border>("outcome-chip"),
                Set(Border.CornerRadiusProperty, new CornerRadius(999)),
                Set(Decorator.PaddingProperty, new Thickness(8, 2)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                Set(Border.BorderThicknessProperty, new Thickness(1)));

            // The left-only border and the negative x offset put the edge and shadow on the
            // panel's left side. The negative spread keeps the shadow from showing on the top and
            // bottom.
            Add(Of<Border>("session-panel"),
                Set(Border.BackgroundProperty, Res("CardBackgroundBrush")),
                Set(Border.BorderBrushProperty, Res("CardBorderBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1, 0, 0, 0)),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("-8 0 24 -6 #330F172A")),
                Set(Decorator.PaddingProperty, new Thickness(24)));

            Add(Of<TextBlock>("panel-stat-label"),
                Set(TextBlock.FontSizeProperty, 10d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.LetterSpacingProperty, 0.8),
                Set(TextBlock.ForegroundProperty, Res("TextMutedBrush")));

            Add(Of<TextBlock>("panel-stat-value"),
                Set(TextBlock.FontFamilyProperty, new FontFamily(MonoFonts)),
                Set(TextBlock.FontSizeProperty, 14d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.ForegroundProperty, Res("TextPrimaryBrush")));

            Add(Of<TextBlock>("kpi-label"),
                Set(TextBlock.FontSizeProperty, 12d),
                Set(TextBlock.FontWeightProperty, FontWeight.Medium),
                Set(TextBlock.ForegroundProperty, Res("TextSecondaryBrush")),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // Right alignment together with the monospaced font keeps values lined up on their
            // right edge.
            Add(Of<TextBlock>("kpi-value"),
                Set(TextBlock.FontFamilyProperty, new FontFamily(MonoFonts)),
                Set(TextBlock.FontSizeProperty, 13d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.ForegroundProperty, Res("TextPrimaryBrush")),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right));

            Add(Of<Border>("health-status-badge"),
                Set(Border.CornerRadiusProperty, new CornerRadius(10)),
                Set(Decorator.PaddingProperty, new Thickness(14, 10)),
                Set(Border.BorderThicknessProperty, new Thickness(1)));

            // Clears the ListBox chrome so that only the pills themselves show.
            Add(Of<ListBox>("history-pills"),
                Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Set(TemplatedControl.PaddingProperty, new Thickness(0)));

            // These item-level values set the pill's size, spacing and text. The 8-unit right
            // margin spaces neighbouring pills.
            Add(PillItem(),
                Set(TemplatedControl.PaddingProperty, new Thickness(18, 10)),
                Set(Layoutable.MarginProperty, new Thickness(0, 0, 8, 0)),
                Set(Layoutable.MinWidthProperty, 120d),
                Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                Set(TemplatedControl.ForegroundProperty, Res("TextSecondaryBrush")),
                Set(TemplatedControl.FontSizeProperty, 13d),
                Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));

            // Brushes and the border are set on the ContentPresenter in each item's template,
            // which is the element drawing the pill. The state styles below target that same
            // presenter so they replace these values.
            Add(PillItem().Template().OfType<ContentPresenter>(),
                Set(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                Set(ContentPresenter.ForegroundProperty, Res("TextSecondaryBrush")),
                Set(ContentPresenter.BorderBrushProperty, Res("CardBorderBrush")),
                Set(ContentPresenter.BorderThicknessProperty, new Thickness(1)),
                Set(ContentPresenter.CornerRadiusProperty, new CornerRadius(9)));

            // This has the same template path as the base presenter style and comes after it, so
            // hover overrides the base brushes.
            Add(PillItem().Class(":pointerover").Template().OfType<ContentPresenter>(),
                Set(ContentPresenter.BackgroundProperty, Res("CardHoverBrush")),
                Set(ContentPresenter.ForegroundProperty, Res("TextPrimaryBrush")),
                Set(ContentPresenter.BorderBrushProperty, Res("CardBorderBrush")),
                Set(ContentPresenter.CornerRadiusProperty, new CornerRadius(9)));

            // This comes after the hover style, so a selected pill shows the accent brushes
            // whether or not the pointer is over it.
            Add(PillItem().Class(":selected").Template().OfType<ContentPresenter>(),
                Set(ContentPresenter.BackgroundProperty, Res("AccentSoftBrush")),
                Set(ContentPresenter.ForegroundProperty, Res("AccentBrush")),
                Set(ContentPresenter.BorderBrushProperty, Res("AccentBrush")),
                Set(ContentPresenter.CornerRadiusProperty, new CornerRadius(9)));

            // Matches only when both pseudo-classes are set, and restates the selected look so a
            // hovered selected pill keeps the accent brushes.
            Add(PillItem().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>(),
                Set(ContentPresenter.BackgroundProperty, Res("AccentSoftBrush")),
                Set(ContentPresenter.ForegroundProperty, Res("AccentBrush")),
                Set(ContentPresenter.BorderBrushProperty, Res("AccentBrush")),
                Set(ContentPresenter.CornerRadiusProperty, new CornerRadius(9)));

            // This requires the extra prominent class on the ListBox. It is added after the base
            // pill item style, so its padding (20, 11) and minimum width of 130 replace (18, 10)
            // and 120 on those items.
            Add(Of<ListBox>("history-pills").Class("prominent").Descendant().OfType<ListBoxItem>(),
                Set(TemplatedControl.PaddingProperty, new Thickness(20, 11)),
                Set(TemplatedControl.FontSizeProperty, 13d),
                Set(Layoutable.MinWidthProperty, 130d));

            // The minimum height keeps cards in a row equally tall when their contents differ.
            Add(Of<Border>("kpi-card"),
                Set(Border.BackgroundProperty, Res("CardBackgroundBrush")),
                Set(Border.BorderBrushProperty, Res("CardBorderBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(12)),
                Set(Decorator.PaddingProperty, new Thickness(14)),
                Set(Layoutable.MinHeightProperty, 92d));

            // A fixed 36 by 36 size keeps the icon tile square, pinned to the card's top-left
            // corner.
            Add(Of<Border>("kpi-icon-tile"),
                Set(Layoutable.WidthProperty, 36d),
                Set(Layoutable.HeightProperty, 36d),
                Set(Border.CornerRadiusProperty, new CornerRadius(9)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top));

            // No background or border brush is set here, so those must come from the element
            // itself or another style.
            Add(Of<Border>("history-banner"),
                Set(Border.CornerRadiusProperty, new CornerRadius(12)),
                Set(Decorator.PaddingProperty, new Thickness(18, 14)),
                Set(Border.BorderThicknessProperty, new Thickness(1)),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("0 1 4 0 #220F172A")));

            // Uses the same accent brush pair as the selected pill.
            Add(Of<Border>("collecting-card"),
                Set(Border.BackgroundProperty, Res("AccentSoftBrush")),
                Set(Border.BorderBrushProperty, Res("AccentBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(12)),
                Set(Decorator.PaddingProperty, new Thickness(20, 16)));
        }
    }
}
