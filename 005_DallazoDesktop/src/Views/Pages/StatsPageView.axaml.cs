/*
 * Builds the statistics page's whole visual tree in code rather than loading markup. The
 * constructor passes the running App's service provider to Populate, which first adds the page's
 * class-based styles to the view and then builds five sections: a header, an empty-state card, a
 * summary rail of stat cells, a personal-records list and a streak-and-achievements block. These
 * sections are stacked in a five-row grid inside a vertical ScrollViewer. Text and brushes come
 * from dynamic resource lookups, while figures, lists, section visibility and the refresh command
 * bind to property paths named after StatsPageViewModel members on the data context. The item
 * lists get their panels and item templates from builder functions that receive the captured
 * service provider, and construction runs between BeginInit and EndInit before a fresh name scope
 * is attached.
 */
using System;
using System.ComponentModel;
using Dallazo.Desktop.Controls;
using Dallazo.Desktop.ViewModels;
using Dallazo.Desktop.ViewModels.Pages;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using Icon = Projektanker.Icons.Avalonia.Icon;

namespace Dallazo.Desktop.Views.Pages;

public partial class StatsPageView : UserControl
{
    /// <summary>
    /// A comma-separated fallback list handed to FontFamily, used by the rail-stat-value and
    /// record-value styles. The first family in the list that is installed is used, and the generic
    /// monospace entry at the end is the last fallback.
    /// </summary>
    private const string MonospaceFonts = "JetBrains Mono, Cascadia Mono, Consolas, SF Mono, Menlo, Monaco, monospace";

    /// <summary>
    /// Takes the provider from Application.Current cast to App. If there is no current application,
    /// null reaches Populate, because the trailing ! only silences the nullable warning. Within
    /// Populate the provider is used only by the item-list builders.
    /// </summary>
    public StatsPageView()
    {
        Populate(((App?)Application.Current)?.Services!, this);
    }

    /// <summary>
    /// Does all construction against the passed view, so it can run outside the constructor. The
    /// order matters: styles are registered first, then the sections are built and set as Content,
    /// and only after EndInit is the name scope attached and completed.
    /// </summary>
    internal static void Populate(IServiceProvider serviceProvider, StatsPageView view)
    {
        // The name scope the view gets at the end.
        var nameScope = new NameScope();

        ((ISupportInitialize)view).BeginInit();

        // Wraps a resource key in a dynamic resource binding. The value is looked up through the
        // resource tree and re-applied whenever that resource changes, so brush and text swaps
        // take effect without rebuilding the page.
        IBinding Resource(string key) => new DynamicResourceExtension(key);

        // Builds a one-step binding from the data context (StatsPageViewModel). The shown figures
        // follow property change notifications; there is no polling.
        IBinding Property(string path) => new Binding(path);

        // Builds one summary cell as a two-row grid. Row 0 is sized to the icon and label header,
        // and row 1 is fixed at 32 pixels, so cells using the 22-pixel numeric style and the
        // 14-pixel textual style keep the same height. For example, StatCell(120, "fa-solid
        // fa-fire", "CategoryStreakBrush", "Stats_CurrentStreak", "CurrentStreak",
        // "stat-value-numeric") gives a cell at least 120 wide, with the label text taken from the
        // resource and the number bound to CurrentStreak.
        Grid StatCell(double minWidth, string iconValue, string iconBrushKey, string labelKey, string value, string valueClass)
        {
            var icon = new Icon
            {
                Value = iconValue,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Icon is a templated control, so its colour is bound through
            // TemplatedControl.ForegroundProperty using the caller's brush key.
            icon.Bind(TemplatedControl.ForegroundProperty, Resource(iconBrushKey));

            var label = new TextBlock
            {
                Classes = { "stat-label" },
                VerticalAlignment = VerticalAlignment.Center,
            };
            // labelKey is a resource key, not display text; the shown string is whatever that
            // resource holds.
            label.Bind(TextBlock.TextProperty, Resource(labelKey));

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2),
                Children = { icon, label },
            };
            // Grid.Row is an attached property that only takes effect once header is a child of
            // the grid returned below.
            Grid.SetRow(header, 0);

            var valueText = new TextBlock { Classes = { valueClass } };
            Grid.SetRow(valueText, 1);
            // Here value is a property path on the data context, so the text follows that
            // property's change notifications.
            valueText.Bind(TextBlock.TextProperty, Property(value));

            // The horizontal margin of 14 on each side keeps the cells apart from the dividers
            // that WithDivider places after them.
            return new Grid
            {
                MinWidth = minWidth,
                RowDefinitions = new RowDefinitions("Auto,32"),
                Margin = new Thickness(14, 4),
                Children = { header, valueText },
            };
        }

        // Pairs a cell with a one-pixel vertical divider styled by stat-divider. Because the two
        // share one StackPanel, they wrap together as a single unit in the CenteredWrapPanel. The
        // last summary cell is not wrapped, so the rail ends without a trailing divider.
        StackPanel WithDivider(Control cell) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { cell, new Border { Classes = { "stat-divider" } } },
        };

        // Creates an ItemsControl whose ItemsSource binds to the given path. The panel builder
        // runs each time the panel template is built, and the item builder runs once per realised
        // item, both receiving the captured provider. The FuncDataTemplate only matches items that
        // are instances of itemType. The results are cast to Panel and Control, so a builder
        // returning another type throws at build time.
        ItemsControl ItemsList(string source, Func<IServiceProvider, object> panel, Type itemType, Func<IServiceProvider, object> template)
        {
            var list = new ItemsControl();
            list.Bind(ItemsControl.ItemsSourceProperty, Property(source));
            list.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)panel(serviceProvider));
            list.ItemTemplate = new FuncDataTemplate(itemType, (_, _) => (Control)template(serviceProvider));
            return list;
        }

        // The styles live on the view, so they reach every descendant that carries the class,
        // including controls created later by the item templates.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("streak-rail"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("CardBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, Resource("CardBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.5)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(18)),
                new Setter(Decorator.PaddingProperty, new Thickness(18, 22)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 2 6 0 #1F0F172A")),
            },
        });
        // rail-stat uses the app background brush rather than the card brush, so these boxes
        // contrast with a card-coloured surface around them.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("rail-stat"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("AppBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, Resource("DividerBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 10)),
            },
        });
        // Matches stat-label in size, weight and colour; only the order of its setters differs.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("rail-stat-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 9d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 1d),
                new Setter(TextBlock.ForegroundProperty, Resource("TextMutedBrush")),
            },
        });
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("rail-stat-value"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new FontFamily(MonospaceFonts)),
                new Setter(TextBlock.FontSizeProperty, 16d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush")),
            },
        });
        // Used by the label in every StatCell header.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("stat-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 9d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Resource("TextMutedBrush")),
                new Setter(TextBlock.LetterSpacingProperty, 1d),
            },
        });
        // Selected through StatCell's valueClass argument for the four count cells; it centres the
        // value inside the fixed 32-pixel row.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("stat-value-numeric"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 22d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Used for the total-runtime cell, with a smaller size than the numeric style; the value
        // is still centred in the same 32-pixel row.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("stat-value-textual"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Gives the divider its one-pixel width. The vertical margin of 4 keeps it from touching
        // the top and bottom of the cell it sits beside.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("stat-divider"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 1d),
                new Setter(Border.BackgroundProperty, Resource("DividerBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 4)),
            },
        });
        // Has the same background, border, radius and shadow as streak-rail, but uses uniform
        // padding of 20.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("gam-card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("CardBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, Resource("CardBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.5)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(18)),
                new Setter(Decorator.PaddingProperty, new Thickness(20)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 2 6 0 #1F0F172A")),
            },
        });
        // Added after the plain gam-card style, so on a border with both classes its gold border
        // brush and stronger shadow take precedence over the base values.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("gam-card").Class("unlocked"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Resource("GoldBrush")),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 8 22 -4 #4DF59E0B")),
            },
        });
        // Opacity applies to the border and everything inside it, so a locked card's content is
        // dimmed along with its frame.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("gam-card").Class("locked"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.62),
            },
        });
        // Sets a fixed 52 by 52 box; it gives no background of its own unless the unlocked variant
        // below also matches.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("gam-icon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 52d),
                new Setter(Layoutable.HeightProperty, 52d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            },
        });
        // Only unlocked icons get the gold gradient and glow; other gam-icon borders keep whatever
        // background is set on the element itself.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("gam-icon").Class("unlocked"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("GoldGradientBrush")),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 6 14 -4 #66F59E0B")),
            },
        });
        // Sets no foreground, so each use binds its own brush, as streakTitle does below.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("cat-title"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.LetterSpacingProperty, 1.2),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // A 32-pixel rounded square; its background is bound per use, for example the streak soft
        // brush further down.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("cat-header-icon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 32d),
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            },
        });
        // Each personal-record entry produced by the record template can pick up this framed card
        // look.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("record-row"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("CardBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, Resource("CardBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Decorator.PaddingProperty, new Thickness(20, 16)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 1 2 0 #260F172A")),
            },
        });
        // Monospace digits keep record values the same width from row to row.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("record-value"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new FontFamily(MonospaceFonts)),
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Page header: title, subtitle and refresh button
        var title = new TextBlock { Classes = { "h1" } };
        // Title and subtitle text come from resources, like every other fixed string on the page.
        title.Bind(TextBlock.TextProperty, Resource("Stats_Title"));

        var subtitle = new TextBlock { Classes = { "muted" } };
        subtitle.Bind(TextBlock.TextProperty, Resource("Stats_Subtitle"));

        var refreshButton = new Button
        {
            Classes = { "ghost" },
            Padding = new Thickness(12, 7),
            Content = new Icon { Value = "fa-solid fa-arrows-rotate", FontSize = 13 },
        };
        Grid.SetColumn(refreshButton, 1);
        // The button binds to RefreshCommand on the data context, so the command's CanExecute also
        // governs whether the button is enabled.
        refreshButton.Bind(Button.CommandProperty, Property(nameof(StatsPageViewModel.RefreshCommand)));
        // The icon-only button gets its accessible hint from a resource-backed tooltip.
        refreshButton.Bind(ToolTip.TipProperty, Resource("Common_Refresh"));

        // The star column takes the remaining width for the text, and the Auto column keeps the
        // refresh button at its natural size on the right.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 28),
            Children =
            {
                new StackPanel { Spacing = 6, Children = { title, subtitle } },
                refreshButton,
            },
        };
        Grid.SetRow(header, 0);

        // Empty state
        var trophyBadge = new Border
        {
            Width = 68,
            Height = 68,
            CornerRadius = new CornerRadius(20),
            BoxShadow = BoxShadows.Parse("0 8 22 -4 #66F59E0B"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new Icon
            {
                Value = "fa-solid fa-trophy",
                FontSize = 30,
                Foreground = new ImmutableSolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // A white glyph is placed on the gold gradient resource.
        trophyBadge.Bind(Border.BackgroundProperty, Resource("GoldGradientBrush"));

        var emptyTitle = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
        };
        emptyTitle.Bind(TextBlock.TextProperty, Resource("Stats_EmptyTitle"));

        var emptyBody = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Classes = { "muted" },
            MaxWidth = 420,
            TextAlignment = TextAlignment.Center,
            LineHeight = 20,
        };
        emptyBody.Bind(TextBlock.TextProperty, Resource("Stats_EmptyBody"));

        var emptyCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(32),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 20,
                Margin = new Thickness(0, 32),
                Children =
                {
                    trophyBadge,
                    new StackPanel
                    {
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children = { emptyTitle, emptyBody },
                    },
                },
            },
        };
        Grid.SetRow(emptyCard, 1);
        // Each section's visibility comes only from the view model's flags. This view does not
        // make IsEmpty and HasData exclusive, so both sections would show if both were true. A
        // hidden section in an Auto row takes no space.
        emptyCard.Bind(Visual.IsVisibleProperty, Property(nameof(StatsPageViewModel.IsEmpty)));

        // Summary rail
        var summary = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(22, 16),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxWidth = 940,
            Margin = new Thickness(0, 0, 0, 28),
            Child = new CenteredWrapPanel
            {
                Children =
                {
                    WithDivider(StatCell(120, "fa-solid fa-fire", "CategoryStreakBrush", "Stats_CurrentStreak", nameof(StatsPageViewModel.CurrentStreak), "stat-value-numeric")),
                    WithDivider(StatCell(120, "fa-solid fa-trophy", "GoldBrush", "Stats_LongestStreak", nameof(StatsPageViewModel.LongestStreak), "stat-value-numeric")),
                    WithDivider(StatCell(120, "fa-solid fa-circle-dot", "SuccessBrush", "Stats_SessionsToday", nameof(StatsPageViewModel.SessionsToday), "stat-value-numeric")),
                    WithDivider(StatCell(130, "fa-solid fa-calendar-week", "CategoryLaunchesBrush", "Stats_SessionsThisWeek", nameof(StatsPageViewModel.SessionsThisWeek), "stat-value-numeric")),
                    StatCell(130, "fa-solid fa-stopwatch", "CategoryRuntimeBrush", "Stats_TotalRuntime", nameof(StatsPageViewModel.TotalRuntime), "stat-value-textual"),
                },
            },
        };
        Grid.SetRow(summary, 2);
        summary.Bind(Visual.IsVisibleProperty, Property(nameof(StatsPageViewModel.HasData)));
        // Background and border brushes are bound here through resources, while the border
        // thickness is fixed above.
        summary.Bind(Border.BackgroundProperty, Resource("CardBackgroundBrush"));
        summary.Bind(Border.BorderBrushProperty, Resource("CardBorderBrush"));

        // Personal records
        var recordsLabel = new TextBlock
        {
            Classes = { "label" },
            Margin = new Thickness(0, 0, 0, 12),
        };
        Grid.SetRow(recordsLabel, 0);
        recordsLabel.Bind(TextBlock.TextProperty, Resource("Stats_PersonalRecords"));

        // The RecordItemsPanel.Build and ProjectRecordTemplate.Build method groups are converted
        // to the provider-taking builder functions, and only ProjectRecordViewModel items match
        // the template.
        var recordsList = ItemsList(nameof(StatsPageViewModel.PersonalRecords), RecordItemsPanel.Build, typeof(ProjectRecordViewModel), ProjectRecordTemplate.Build);
        Grid.SetRow(recordsList, 1);

        var records = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 28),
            Children = { recordsLabel, recordsList },
        };
        Grid.SetRow(records, 3);
        // The whole block, label included, is hidden when HasPersonalRecords is false, so an empty
        // list leaves no orphaned heading.
        records.Bind(Visual.IsVisibleProperty, Property(nameof(StatsPageViewModel.HasPersonalRecords)));

        // Daily streak calendar and achievements
        var streakIcon = new Icon
        {
            Value = "fa-solid fa-fire-flame-curved",
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        streakIcon.Bind(TemplatedControl.ForegroundProperty, Resource("CategoryStreakBrush"));

        var streakIconBox = new Border { Classes = { "cat-header-icon" }, Child = streakIcon };
        streakIconBox.Bind(Border.BackgroundProperty, Resource("CategoryStreakSoftBrush"));

        var streakTitle = new TextBlock { Classes = { "cat-title" } };
        streakTitle.Bind(TextBlock.TextProperty, Resource("Stats_DailyStreakTitle"));
        streakTitle.Bind(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush"));

        // The outer spacing of 26 separates the streak group from the achievements list. The inner
        // spacing of 14 separates the streak heading from its day cells.
        var progress = new StackPanel
        {
            Spacing = 26,
            Children =
            {
                new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new StackPanel
                        {
                            // Places the icon box and title side by side with 12 pixels between
                            // them.
                            Orientation = Orientation.Horizontal,
                            Spacing = 12,
                            Children = { streakIconBox, streakTitle },
                        },
                        ItemsList(nameof(StatsPageViewModel.StreakDays), StreakItemsPanel.Build, typeof(StreakDayCellViewModel), StreakDayTemplate.Build),
                    },
                },
                ItemsList(nameof(StatsPageViewModel.AchievementGroups), AchievementItemsPanel.Build, typeof(AchievementGroupViewModel), AchievementGroupTemplate.Build),
            },
        };
        Grid.SetRow(progress, 4);
        progress.Bind(Visual.IsVisibleProperty, Property(nameof(StatsPageViewModel.HasData)));

        // Disabling the horizontal scroll bar limits the content to the viewport width, which lets
        // the summary wrap panel and other width-driven panels wrap instead of scrolling sideways.
        // Vertical scrolling appears only when the content is taller than the view.
        view.Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                Margin = new Thickness(40, 32, 40, 48),
                Children = { header, emptyCard, summary, records, progress },
            },
        };

        // EndInit follows, so the view finishes initialising only once its content is set.
        ((ISupportInitialize)view).EndInit();

        // Attached after EndInit. No names are registered here, so Complete marks the scope as
        // finished while it is still empty.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }
}
