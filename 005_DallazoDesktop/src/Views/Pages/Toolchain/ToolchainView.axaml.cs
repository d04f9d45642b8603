/*
 * Builds the toolchain settings page entirely in code: a header with a rescan button, a row of
 * category pills, a spinner shown until the first scan finishes, the list of tools and a Docker
 * status card. Every data binding is a path string resolved against the inherited DataContext, so
 * the view model must expose the named properties and commands, such as VisibleTools,
 * SelectedCategory, RefreshCommand and IsDockerReachable. PopulateView adds the page's local
 * styles, builds the tree top to bottom into the view's content, then attaches a completed name
 * scope. The nested static classes supply the items panels and item templates for the two lists.
 * CreateRefreshButton and CreateEndpointText are factories called more than once, because one
 * control instance can have only one parent.
 */
using System;
using Dallazo.Core.Models;
using Dallazo.Desktop.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Projektanker.Icons.Avalonia;
using Dallazo.Desktop.Localization;
using Dallazo.Desktop.ViewModels;
using Spinner = Dallazo.Desktop.Controls.Spinner;

namespace Dallazo.Desktop.Views.Pages.Toolchain;

public partial class ToolchainView : UserControl
{
    /// <summary>
    /// Comma-separated fallback list: Avalonia's FontFamily uses the first family in the list that
    /// is available on the machine, ending with the generic monospace family. The endpoint line,
    /// the executable path and the version all use it, so machine-oriented text looks alike.
    /// </summary>
    private const string MonospaceFonts = "JetBrains Mono, Cascadia Mono, Consolas, SF Mono, Menlo, Monaco, monospace";

    /// <summary>
    /// Builds the whole page at construction with no service provider; the nested Build methods
    /// shown here never read their provider argument, so null reaches them unused.
    /// </summary>
    public ToolchainView()
    {
        PopulateView(null, this);
    }

    /// <summary>
    /// Adds the local styles, builds the tree into view.Content, then sets a name scope on the
    /// view. The provider is only passed on to the nested Build methods, so null is accepted.
    /// </summary>
    internal static void PopulateView(IServiceProvider? serviceProvider, ToolchainView view)
    {
        AddStyles(view);

        // Margin is 40 left and right and 24 top and bottom. MaxWidth caps the column at 900 on
        // wide windows, and Stretch lets it fill narrower ones.
        var root = new StackPanel
        {
            Margin = new Thickness(40, 24),
            Spacing = 20,
            MaxWidth = 900,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The tool list can outgrow the window, so the page scrolls.
        view.Content = new ScrollViewer { Content = root };

        // Header grid: the Auto column is sized to the refresh button first, and the star column
        // gives the titles all the remaining width. CreateRefreshButton puts itself in column 1.
        root.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 2),
            Children =
            {
                new StackPanel
                {
                    // Title and helper text come from dynamic resources, so they update when the
                    // resource changes at runtime. The scan summary comes from the view model and
                    // is hidden while it is null or empty, so it leaves no blank line.
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock
                        {
                            // None of the styles added in AddStyles match the h1, muted, ghost,
                            // label or card classes used on this page; those take their look from
                            // whatever styles are in scope for the view.
                            Classes = { "h1" },
                            [!TextBlock.TextProperty] = new DynamicResourceExtension("Settings_ToolchainsTitle"),
                        },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new DynamicResourceExtension("Settings_ToolchainsHelper"),
                        },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            FontSize = 11,
                            [!TextBlock.TextProperty] = new Binding("ScanSummary"),
                            [!Visual.IsVisibleProperty] = new Binding("ScanSummary") { Converter = StringConverters.IsNotNullOrEmpty },
                        },
                    },
                },
                CreateRefreshButton("RefreshCommand", "IsScanning"),
            },
        });

        // Category filter: SelectedCategory is bound two-way, so clicking a pill writes the choice
        // back to the view model. The list below only shows VisibleTools, so any filtering by
        // category happens in the view model. The sub-pills class links this ListBox to the pill
        // styles in AddStyles.
        root.Children.Add(new ListBox
        {
            Classes = { "sub-pills" },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Categories"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedCategory") { Mode = BindingMode.TwoWay },
            HorizontalAlignment = HorizontalAlignment.Left,
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)CategoryPillsPanel.Build(serviceProvider!)),
            ItemTemplate = new FuncDataTemplate<ToolCategory>((_, _) => (Control)CategoryPillTemplate.Build(serviceProvider!)),
        });

        // Placeholder while the first scan runs. The ! prefix in the binding path negates
        // HasScanned, and the tool list below binds the plain value, so exactly one of the two is
        // visible at any time.
        root.Children.Add(new StackPanel
        {
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 60),
            [!Visual.IsVisibleProperty] = new Binding("!HasScanned"),
            Children =
            {
                new Spinner
                {
                    // The spinner colour follows AccentBrush as a dynamic resource, so it tracks
                    // theme changes.
                    Size = 36,
                    [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("AccentBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new DynamicResourceExtension("Settings_ToolchainScanning"),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        });

        // An ItemsControl, not a ListBox, so tool rows cannot be selected. Each generated row gets
        // its ToolRowViewModel as DataContext, and the nameof bindings in ToolRowTemplate resolve
        // against it.
        root.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("VisibleTools"),
            [!Visual.IsVisibleProperty] = new Binding("HasScanned"),
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ToolListItemsPanel.Build(serviceProvider!)),
            ItemTemplate = new FuncDataTemplate<Dallazo.Desktop.ViewModels.ToolRowViewModel>((_, _) => (Control)ToolRowTemplate.Build(serviceProvider!)),
        });

        // The Docker card is always added because it controls its own visibility through
        // ShowDockerCard.
        root.Children.Add(CreateDockerCard());

        // The scope is attached after the tree exists and is then marked complete. Nothing in this
        // method registers a name in it.
        var nameScope = new NameScope();
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    private static void AddStyles(ToolchainView view)
    {
        // Pill strip container: a muted, rounded track. The padding of 4 insets the selected
        // pill's highlight from the track's edge.
        view.Styles.Add(new Style(x => x.OfType<ListBox>().Class("sub-pills"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceMuted")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4)),
            },
        });

        // Each pill in the strip is widened to at least 120 and its content is centred in that
        // width. The item's own background stays transparent because hover and selection are drawn
        // on the inner presenter by the styles that follow.
        view.Styles.Add(new Style(x => x.OfType<ListBox>().Class("sub-pills").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 8)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(Layoutable.MinWidthProperty, 120d),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            },
        });

        // Resting look of the ContentPresenter inside each item's template. The item template
        // paints its state backgrounds on this presenter, so the pill colours are set here to take
        // effect. Setting them only on the ListBoxItem would leave them covered by the template's
        // own state styling.
        view.Styles.Add(new Style(x => x.OfType<ListBox>().Class("sub-pills").Descendant().OfType<ListBoxItem>()
            .Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(7)),
            },
        });

        // Hover on an unselected pill: the hover fill with primary-coloured text.
        view.Styles.Add(new Style(x => x.OfType<ListBox>().Class("sub-pills").Descendant().OfType<ListBoxItem>()
            .Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("CardHoverBrush")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(7)),
            },
        });

        // Selected pill: a soft accent fill with accent-coloured text.
        view.Styles.Add(new Style(x => x.OfType<ListBox>().Class("sub-pills").Descendant().OfType<ListBoxItem>()
            .Class(":selected").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("AccentSoftBrush")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(7)),
            },
        });

        // A pill that is selected and under the pointer matches both styles above. This style
        // repeats the selected values so the hover colours never replace the accent look on the
        // active pill.
        view.Styles.Add(new Style(x => x.OfType<ListBox>().Class("sub-pills").Descendant().OfType<ListBoxItem>()
            .Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("AccentSoftBrush")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(7)),
            },
        });

        // Card look for each tool row; ToolRowTemplate puts the tool-row class on its outer
        // Border.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("tool-row"))
        {
            Setters =
            {
                new Setter(Decorator.PaddingProperty, new Thickness(14, 12)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            },
        });

        // Flat icon-button look for the row-action class: transparent, borderless, muted text and
        // a hand cursor.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("row-action"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });

        // Hover for row-action buttons targets the template part named PART_ContentPresenter,
        // where the button template draws its background and border. It sets the hover fill,
        // clears the border brush and switches to primary text.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("row-action").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("CardHoverBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
            },
        });

        // A CornerRadius of 999 is larger than half the height of any pill this small, so the
        // radius is clamped and the ends become full semicircles whatever the text length.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("pill-detected"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SuccessSoftBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 3)),
            },
        });

        // Same capsule shape as pill-detected but on the muted surface, so a missing tool reads as
        // neutral rather than as success.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("pill-missing"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceMuted")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 3)),
            },
        });

        // Small tag with radius 4 for the row's SourceText, set apart in shape from the round
        // status pills.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("source-tag"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceMuted")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Decorator.PaddingProperty, new Thickness(6, 1)),
            },
        });
    }

    /// <summary>
    /// Builds a rescan button bound to the named command and disabled while the busy flag is true.
    /// The icon always shows, and the two labels swap on the same flag. For example, with
    /// IsScanning false the refresh text is visible and the scanning text hidden; when it is true,
    /// the reverse.
    /// </summary>
    private static Button CreateRefreshButton(string commandPath, string busyPath)
    {
        // Grid.Column is fixed at 1, so each caller's grid needs a second column; both callers use
        // "*,Auto". VerticalAlignment Top keeps the button level with the first line when the text
        // beside it wraps taller.
        return new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "ghost" },
            VerticalAlignment = VerticalAlignment.Top,
            [!Button.CommandProperty] = new Binding(commandPath),
            [!InputElement.IsEnabledProperty] = new Binding("!" + busyPath),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new Icon { Value = "fa-solid fa-rotate", FontSize = 12 },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new DynamicResourceExtension("Settings_ToolchainRefresh"),
                        [!Visual.IsVisibleProperty] = new Binding("!" + busyPath),
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new DynamicResourceExtension("Settings_ToolchainScanning"),
                        [!Visual.IsVisibleProperty] = new Binding(busyPath),
                    },
                },
            },
        };
    }

    /// <summary>
    /// Docker status card, shown only while ShowDockerCard is true. Its three status panels depend
    /// on two flags. With IsDockerChecked false, the probing panel shows. When checked and
    /// reachable, the success panel shows; when checked and unreachable, the warning panel shows.
    /// Each combination matches exactly one panel, so they never stack.
    /// </summary>
    private static Border CreateDockerCard()
    {
        // The card class supplies the frame; only the padding is set locally.
        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(22),
            [!Visual.IsVisibleProperty] = new Binding("ShowDockerCard"),
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new Grid
                    {
                        // Card header: label and description in the star column, and a second
                        // refresh button bound to RefreshDockerCommand and IsDockerProbing in the
                        // Auto column.
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 0,
                                Spacing = 2,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Classes = { "label" },
                                        [!TextBlock.TextProperty] = new DynamicResourceExtension("Settings_DockerLabel"),
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "muted" },
                                        FontSize = 11,
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.TextProperty] = new DynamicResourceExtension("Settings_DockerDescription"),
                                    },
                                },
                            },
                            CreateRefreshButton("RefreshDockerCommand", "IsDockerProbing"),
                        },
                    },
                    new Border
                    {
                        CornerRadius = new CornerRadius(10),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(14, 10),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("InputBackgroundBrush"),
                        [!Border.BorderBrushProperty] = new DynamicResourceExtension("CardBorderBrush"),
                        [!Visual.IsVisibleProperty] = new Binding("!IsDockerChecked"),
                        Child = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new Icon
                                {
                                    // No style or animation is attached to this icon here, so it
                                    // is drawn still beside the probing text.
                                    Value = "fa-solid fa-circle-notch",
                                    FontSize = 13,
                                    [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextMutedBrush"),
                                },
                                new TextBlock
                                {
                                    Classes = { "muted" },
                                    FontSize = 12,
                                    [!TextBlock.TextProperty] = new DynamicResourceExtension("Settings_DockerProbing"),
                                },
                            },
                        },
                    },
                    new Border
                    {
                        CornerRadius = new CornerRadius(10),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(14, 10),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("SuccessSoftBrush"),
                        [!Border.BorderBrushProperty] = new DynamicResourceExtension("SuccessBrush"),
                        [!Visual.IsVisibleProperty] = new MultiBinding
                        {
                            Converter = BoolConverters.And,
                            Bindings = { new Binding("IsDockerChecked"), new Binding("IsDockerReachable") },
                        },
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                            Children =
                            {
                                new Icon
                                {
                                    // Top alignment with a top margin of 2 keeps the icon beside
                                    // the version line when the endpoint text below adds height.
                                    // The right margin of 12 separates it from the text.
                                    [Grid.ColumnProperty] = 0,
                                    Value = "fa-solid fa-circle-check",
                                    FontSize = 14,
                                    Margin = new Thickness(0, 2, 12, 0),
                                    VerticalAlignment = VerticalAlignment.Top,
                                    [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("SuccessBrush"),
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Spacing = 2,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // DockerVersion has no visibility binding, unlike the
                                            // endpoint line, so this line is always laid out in
                                            // the success panel.
                                            FontSize = 13,
                                            FontWeight = FontWeight.SemiBold,
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SuccessBrush"),
                                            [!TextBlock.TextProperty] = new Binding("DockerVersion"),
                                        },
                                        CreateEndpointText(),
                                    },
                                },
                            },
                        },
                    },
                    new Border
                    {
                        CornerRadius = new CornerRadius(10),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(14, 10),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("WarningSoftBrush"),
                        [!Border.BorderBrushProperty] = new DynamicResourceExtension("WarningBrush"),
                        [!Visual.IsVisibleProperty] = new MultiBinding
                        {
                            Converter = BoolConverters.And,
                            Bindings = { new Binding("IsDockerChecked"), new Binding("!IsDockerReachable") },
                        },
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                            Children =
                            {
                                new Icon
                                {
                                    // Same icon layout as the success panel, using the warning
                                    // glyph and brush.
                                    [Grid.ColumnProperty] = 0,
                                    Value = "fa-solid fa-triangle-exclamation",
                                    FontSize = 14,
                                    Margin = new Thickness(0, 2, 12, 0),
                                    VerticalAlignment = VerticalAlignment.Top,
                                    [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("WarningBrush"),
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Spacing = 4,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The headline is fixed localized text. The specific
                                            // cause comes from DockerError below, which hides when
                                            // null or empty, leaving only the headline and the
                                            // endpoint.
                                            FontSize = 13,
                                            FontWeight = FontWeight.SemiBold,
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningBrush"),
                                            [!TextBlock.TextProperty] = new DynamicResourceExtension("Settings_DockerUnreachable"),
                                        },
                                        new TextBlock
                                        {
                                            FontSize = 11,
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush"),
                                            TextWrapping = TextWrapping.Wrap,
                                            [!TextBlock.TextProperty] = new Binding("DockerError"),
                                            [!Visual.IsVisibleProperty] = new Binding("DockerError") { Converter = StringConverters.IsNotNullOrEmpty },
                                        },
                                        CreateEndpointText(),
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// A factory, not a shared instance, because the success and warning panels each need their own
    /// TextBlock and a control cannot have two parents.
    /// </summary>
    private static TextBlock CreateEndpointText()
    {
        // Hidden when DockerEndpoint is null or empty, so no blank monospace line takes up space.
        return new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily(MonospaceFonts),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMutedBrush"),
            [!TextBlock.TextProperty] = new Binding("DockerEndpoint"),
            [!Visual.IsVisibleProperty] = new Binding("DockerEndpoint") { Converter = StringConverters.IsNotNullOrEmpty },
        };
    }
    /// <summary>Items panel of the category pills: one row.</summary>
    private static class CategoryPillsPanel
    {
        /// <summary>
        /// A horizontal StackPanel with spacing 2 keeps the pills on one row without wrapping. More
        /// categories widen the strip instead of adding rows.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
            => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
    }

    /// <summary>A category pill: the category's name in the current language.</summary>
    private static class CategoryPillTemplate
    {
        /// <summary>
        /// Turns a category into its display name by building a resource key: the value's string
        /// form is appended to Toolchain_Category_. For example, a category whose ToString gives
        /// Foo is looked up as Toolchain_Category_Foo through Loc.Get. One converter instance is
        /// shared by every pill.
        /// </summary>
        private static readonly IValueConverter CategoryName =
            new FuncValueConverter<ToolCategory, string>(c => Loc.Get("Toolchain_Category_" + c));

        /// <summary>
        /// The binding path "." uses the item itself, the ToolCategory, as the source value and
        /// passes it through CategoryName.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
            => new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                [!TextBlock.TextProperty] = new Binding(".") { Converter = CategoryName },
            };
    }

    /// <summary>Items panel of the tool list: rows stacked with a small gap.</summary>
    private static class ToolListItemsPanel
    {
        /// <summary>
        /// A vertical StackPanel with 8 between rows; a StackPanel does not virtualize, so every
        /// row's controls are created.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider) => new StackPanel { Spacing = 8 };
    }

    /// <summary>
    /// A tool row: name and executable path on the left; version, where it was found and the
    /// found / not found pill on the right.
    /// </summary>
    private static class ToolRowTemplate
    {
        /// <summary>
        /// Builds one row for a ToolRowViewModel DataContext. Because the bindings use nameof,
        /// renaming one of those view model properties breaks the build here instead of failing
        /// silently at runtime.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
            => new Border
            {
                Classes = { "tool-row" },
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            // Left column: its star width lets the name and path shrink, which is
                            // what lets the path's ellipsis trimming take effect when the right
                            // column needs room. The path line is visible only when IsDetected is
                            // true.
                            Spacing = 2,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock
                                {
                                    // Tool name, always shown.
                                    FontSize = 14,
                                    FontWeight = FontWeight.SemiBold,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimaryBrush"),
                                    [!TextBlock.TextProperty] = new Binding(nameof(ToolRowViewModel.Name)),
                                },
                                new TextBlock
                                {
                                    FontSize = 11,
                                    FontFamily = new FontFamily(MonospaceFonts),
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMutedBrush"),
                                    [!TextBlock.TextProperty] = new Binding(nameof(ToolRowViewModel.Executable)),
                                    [!Visual.IsVisibleProperty] = new Binding(nameof(ToolRowViewModel.IsDetected)),
                                },
                            },
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock
                                {
                                    // Right column, in order: version, source tag, then the status
                                    // pills. The version and the source tag each hide when their
                                    // text is null or empty. The found pill follows IsDetected and
                                    // the missing pill follows IsMissing, which are two separate
                                    // properties.
                                    FontSize = 12,
                                    FontFamily = new FontFamily(MonospaceFonts),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush"),
                                    [!TextBlock.TextProperty] = new Binding(nameof(ToolRowViewModel.Version)),
                                    [!Visual.IsVisibleProperty] = new Binding(nameof(ToolRowViewModel.Version)) { Converter = StringConverters.IsNotNullOrEmpty },
                                },
                                new Border
                                {
                                    Classes = { "source-tag" },
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [!Visual.IsVisibleProperty] = new Binding(nameof(ToolRowViewModel.SourceText)) { Converter = StringConverters.IsNotNullOrEmpty },
                                    Child = new TextBlock
                                    {
                                        FontSize = 10,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMutedBrush"),
                                        [!TextBlock.TextProperty] = new Binding(nameof(ToolRowViewModel.SourceText)),
                                    },
                                },
                                new Border
                                {
                                    Classes = { "pill-detected" },
                                    [!Visual.IsVisibleProperty] = new Binding(nameof(ToolRowViewModel.IsDetected)),
                                    Child = new TextBlock
                                    {
                                        FontSize = 11,
                                        FontWeight = FontWeight.SemiBold,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SuccessBrush"),
                                        [!TextBlock.TextProperty] = new DynamicResourceExtension("Toolchain_Detected"),
                                    },
                                },
                                new Border
                                {
                                    Classes = { "pill-missing" },
                                    [!Visual.IsVisibleProperty] = new Binding(nameof(ToolRowViewModel.IsMissing)),
                                    Child = new TextBlock
                                    {
                                        FontSize = 11,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMutedBrush"),
                                        [!TextBlock.TextProperty] = new DynamicResourceExtension("Toolchain_Missing"),
                                    },
                                },
                            },
                        },
                    },
                },
            };
    }
}
