/*
 * Builds a frameless, always-on-top monitor card entirely in code, and lets the user move it by
 * its header and resize it from its right edge. The constructor calls BuildContent, which sets the
 * window properties, registers deferred resources and adds styles. It then assembles an eight-row
 * card with a header, metric rows, an alert banner and an expandable detail row, and binds nearly
 * every value by path to the DataContext. The helpers each return one detached control, already
 * placed by Grid row or column, for the caller to add. Named controls go into one NameScope that
 * is attached to the window last, so the constructor can only find them after BuildContent
 * returns.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using FaIcon = Projektanker.Icons.Avalonia.Icon;

namespace Dallazo.Desktop.Views;

public partial class FloatingMonitorWindow : Window
{
    /// <summary>
    /// Comma-separated fallback list: the first installed family is used, ending with the generic
    /// monospace family, so metric digits keep a fixed width as they change.
    /// </summary>
    private const string MonospaceFonts = "JetBrains Mono, Cascadia Mono, Consolas, SF Mono, Menlo, Monaco, monospace";

    /// <summary>
    /// Builds the card. The window has no system frame, so the header moves it and the right-hand
    /// grip resizes it.
    /// </summary>
    public FloatingMonitorWindow(IServiceProvider serviceProvider)
    {
        // Must run first. HeaderGrid and ResizeGripRight only become findable once BuildContent
        // attaches its NameScope to the window; before that, Find returns null and the
        // null-forgiving event hookups below would throw.
        BuildContent(serviceProvider, this);
        var scope = NameScope.GetNameScope(this)!;
        scope.Find<Grid>("HeaderGrid")!.PointerPressed += (_, e) =>
        {
            // Only a left press starts the move; BeginMoveDrag hands the rest of the gesture to
            // the platform.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
        };
        scope.Find<Border>("ResizeGripRight")!.PointerPressed += (_, e) =>
        {
            // WindowEdge.East changes the width only; the height stays driven by the WindowHeight
            // binding.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginResizeDrag(WindowEdge.East, e);
        };
    }

    internal static void BuildContent(IServiceProvider serviceProvider, FloatingMonitorWindow window)
    {
        var nameScope = new NameScope();

        // Width starts fixed but can be dragged from the right grip down to MinWidth 280; the
        // height comes from the DataContext's WindowHeight rather than a constant.
        window.Width = 397;
        window.Bind(Layoutable.HeightProperty, new Binding("WindowHeight"));
        window.MinWidth = 280;
        // No system frame, no client-area chrome and a zero title bar height, so the rounded card
        // is the whole visible window.
        window.SystemDecorations = SystemDecorations.None;
        window.ExtendClientAreaToDecorationsHint = true;
        window.ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        window.ExtendClientAreaTitleBarHeightHint = 0;
        // Ordered preference: the platform uses the first level it supports and falls back to an
        // opaque window (None). Together with the transparent background, this lets the rounded
        // corners and shadow show against the desktop.
        window.TransparencyLevelHint = new[]
        {
            WindowTransparencyLevel.Transparent,
            WindowTransparencyLevel.AcrylicBlur,
            WindowTransparencyLevel.Blur,
            WindowTransparencyLevel.None
        };
        window.Background = Brushes.Transparent;
        window.CanResize = true;
        // Kept out of the taskbar and above other windows, and it does not take focus when shown.
        window.ShowInTaskbar = false;
        window.Topmost = true;
        window.ShowActivated = false;

        // AddDeferred stores a factory that runs on first lookup. The FindResource calls below
        // force the two converters to be created immediately; each brush is created when a
        // DynamicResource binding first asks for it.
        var resources = (ResourceDictionary)window.Resources;
        resources.AddDeferred("SeverityBrushConverter", CreateSeverityBrushConverter);
        resources.AddDeferred("TrendConverter", CreateTrendConverter);
        resources.AddDeferred("CardBackgroundBrush", CreateCardBackgroundBrush);
        resources.AddDeferred("CardBorderBrush", CreateCardBorderBrush);
        resources.AddDeferred("DividerBrush", CreateDividerBrush);
        resources.AddDeferred("TextPrimaryBrush", CreateTextPrimaryBrush);
        resources.AddDeferred("TextSecondaryBrush", CreateTextSecondaryBrush);
        resources.AddDeferred("TextMutedBrush", CreateTextMutedBrush);

        // Styles are added before any control exists. Later styles override earlier ones of equal
        // selector weight, which lets the colour classes replace the metric-label foreground.
        AddStyles(window.Styles);

        // Resolved once and reused by every binding below; the as-casts yield null if a resource
        // is not a converter, and those bindings then carry no converter.
        var severityConverter = window.FindResource("SeverityBrushConverter") as IValueConverter;
        var trendConverter = window.FindResource("TrendConverter") as IValueConverter;

        // Registered by name. Because this is a LayoutTransformControl, any transform set on it
        // changes the measured layout size, not only the rendering.
        var scaleHost = new LayoutTransformControl { Name = "ScaleHost" };
        nameScope.Register("ScaleHost", scaleHost);
        window.Content = scaleHost;

        // The card and the resize grip share this grid's single cell, so the grip overlays the
        // card's right edge instead of taking a column of its own.
        var rootGrid = new Grid();
        scaleHost.Child = rootGrid;

        var cardRoot = new Border
        {
            Name = "CardRoot",
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            BoxShadow = BoxShadows.Parse("0 8 24 0 #44000000")
        };
        nameScope.Register("CardRoot", cardRoot);
        cardRoot.Bind(Border.BackgroundProperty, DynamicBrush("CardBackgroundBrush"));
        cardRoot.Bind(Border.BorderBrushProperty, DynamicBrush("CardBorderBrush"));
        rootGrid.Children.Add(cardRoot);

        // Rows: 0 header at 32 px, 1 header divider, 2 CPU/memory/network taking the remaining
        // height, 3 GPU divider, 4 GPU metrics, 5 alert banner, 6 detail divider, 7
        // disk/uptime/PID. Auto rows shrink to zero when their content is hidden, so the optional
        // sections take no space while their flags are false.
        var cardGrid = new Grid { RowDefinitions = new RowDefinitions("32,Auto,*,Auto,Auto,Auto,Auto,Auto") };
        cardRoot.Child = cardGrid;

        cardGrid.Children.Add(CreateHeader(nameScope));
        // A null visibility path leaves this divider always visible.
        cardGrid.Children.Add(CreateRowDivider(1, new Thickness(12, 0, 12, 0), null));

        // Star columns hold metrics and Auto columns hold the 1 px dividers, so the four metrics
        // share the width evenly. At 397 px, removing the 1 px card border on each side and the 12
        // px margins leaves 371; removing three dividers leaves 368, or 92 px per metric.
        var bodyGrid = new Grid
        {
            Name = "BodyGrid",
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*,Auto,*,Auto,*"),
            Margin = new Thickness(12, 8, 12, 4),
            Background = Brushes.Transparent
        };
        Grid.SetRow(bodyGrid, 2);
        nameScope.Register("BodyGrid", bodyGrid);
        // Created without text, so its caption comes from the MemoryLabel binding instead of a
        // fixed string.
        var memoryLabel = CreateMetricLabel(null, "lbl-mem");
        memoryLabel.Bind(TextBlock.TextProperty, new Binding("MemoryLabel"));
        bodyGrid.Children.Add(CreateMetricColumn(0, new Thickness(0, 0, 10, 0), CreateMetricLabel("CPU", "lbl-cpu"), CreateTrendValue("CpuText", "CpuTrend", trendConverter)));
        bodyGrid.Children.Add(CreateColumnDivider(1));
        bodyGrid.Children.Add(CreateMetricColumn(2, new Thickness(10, 0, 10, 0), memoryLabel, CreateTrendValue("MemoryText", "MemoryTrend", trendConverter)));
        bodyGrid.Children.Add(CreateColumnDivider(3));
        bodyGrid.Children.Add(CreateMetricColumn(4, new Thickness(10, 0, 10, 0), CreateMetricLabel("DOWN", "lbl-net"), CreateTrendValue("NetDownText", "NetDownTrend", trendConverter)));
        bodyGrid.Children.Add(CreateColumnDivider(5));
        bodyGrid.Children.Add(CreateMetricColumn(6, new Thickness(10, 0, 0, 0), CreateMetricLabel("UP", "lbl-net"), CreateTrendValue("NetUpText", "NetUpTrend", trendConverter)));
        cardGrid.Children.Add(bodyGrid);

        // The divider and the GPU grid both bind to HasGpu, so the separator disappears together
        // with the section it introduces.
        cardGrid.Children.Add(CreateRowDivider(3, new Thickness(12, 4, 12, 4), "HasGpu"));

        var gpuGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*,Auto,*"),
            Margin = new Thickness(12, 4, 12, 4),
            Background = Brushes.Transparent
        };
        Grid.SetRow(gpuGrid, 4);
        gpuGrid.Bind(Visual.IsVisibleProperty, new Binding("HasGpu"));
        gpuGrid.Children.Add(CreateMetricColumn(0, new Thickness(0, 0, 10, 0), CreateMetricLabel("GPU", "lbl-gpu"), CreateTrendValue("GpuText", "GpuTrend", trendConverter)));
        gpuGrid.Children.Add(CreateColumnDivider(1));
        gpuGrid.Children.Add(CreateMetricColumn(2, new Thickness(10, 0, 10, 0), CreateMetricLabel("VRAM", "lbl-vram"), CreateTrendValue("VramText", "VramTrend", trendConverter)));
        gpuGrid.Children.Add(CreateColumnDivider(3));
        gpuGrid.Children.Add(CreateMetricColumn(4, new Thickness(10, 0, 0, 0), CreateMetricLabel("SHARED", "lbl-vram"), CreateTrendValue("SharedMemoryText", "SharedMemoryTrend", trendConverter)));
        cardGrid.Children.Add(gpuGrid);

        // The banner sets its own row (5) and visibility inside the helper.
        cardGrid.Children.Add(CreateAlertBanner(severityConverter));

        // Bound to IsExpanded, the same flag that drives the detail row and the header chevrons.
        cardGrid.Children.Add(CreateRowDivider(6, new Thickness(12, 4, 12, 4), "IsExpanded"));

        var detailGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*,Auto,*,Auto,*"),
            Margin = new Thickness(12, 4, 12, 10)
        };
        Grid.SetRow(detailGrid, 7);
        detailGrid.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        // Detail metrics use plain values with no trend icon, and labels with no colour class, so
        // they keep the muted metric-label foreground.
        detailGrid.Children.Add(CreateMetricColumn(0, new Thickness(0, 0, 10, 0), CreateMetricLabel("DISK READ", null), CreatePlainValue("DiskReadText")));
        detailGrid.Children.Add(CreateColumnDivider(1));
        detailGrid.Children.Add(CreateMetricColumn(2, new Thickness(10, 0, 10, 0), CreateMetricLabel("DISK WRITE", null), CreatePlainValue("DiskWriteText")));
        detailGrid.Children.Add(CreateColumnDivider(3));
        detailGrid.Children.Add(CreateMetricColumn(4, new Thickness(10, 0, 10, 0), CreateMetricLabel("UPTIME", null), CreatePlainValue("UptimeText")));
        detailGrid.Children.Add(CreateColumnDivider(5));
        detailGrid.Children.Add(CreateMetricColumn(6, new Thickness(10, 0, 0, 0), CreateMetricLabel("PID", null), CreatePlainValue("ProcessIdText")));
        cardGrid.Children.Add(detailGrid);

        // The 14 px top and bottom margins equal the card's corner radius, which keeps the grip
        // off the rounded corners. The transparent background is what makes the grip receive
        // pointer presses at all.
        var resizeGrip = new Border
        {
            Name = "ResizeGripRight",
            Width = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 14, 0, 14),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeWestEast)
        };
        nameScope.Register("ResizeGripRight", resizeGrip);
        rootGrid.Children.Add(resizeGrip);

        // Attached only after all four names are registered. Complete closes the scope to further
        // registrations, and the constructor's Find calls look names up in this scope.
        NameScope.SetNameScope(window, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Registers class-based styles; a control picks them up only through the class names that the
    /// helper methods add to it.
    /// </summary>
    private static void AddStyles(Styles styles)
    {
        styles.Add(new Style(x => x.OfType<Button>().Class("icon-btn"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.WidthProperty, 24d),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // Hover and pressed backgrounds are set on the template's PART_ContentPresenter, where the
        // button theme draws its background in those states. The danger variants come after the
        // plain ones, so they win on the stop button, which carries both classes.
        styles.Add(CreatePresenterStyle("icon-btn", ":pointerover", "CardHoverBrush"));
        styles.Add(CreatePresenterStyle("icon-btn", ":pressed", "CardHoverBrush"));
        styles.Add(CreatePresenterStyle("icon-btn-danger", ":pointerover", "ErrorBrush"));
        styles.Add(CreatePresenterStyle("icon-btn-danger", ":pressed", "ErrorBrush"));

        // The descendant selector reaches the icon inside a hovered danger button and sets it to
        // white over the ErrorBrush background.
        styles.Add(new Style(x => x.OfType<Button>().Class("icon-btn-danger").Class(":pointerover").Descendant().OfType<FaIcon>())
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Brushes.White) }
        });

        styles.Add(new Style(x => x.OfType<TextBlock>().Class("metric-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 0.6),
                new Setter(TextBlock.ForegroundProperty, DynamicBrush("TextMutedBrush"))
            }
        });

        // Each colour class gives labels a fixed foreground; lbl-net and lbl-vram are each shared
        // by two labels.
        styles.Add(CreateLabelColorStyle("lbl-cpu", 0xFF7DD3FC));
        styles.Add(CreateLabelColorStyle("lbl-mem", 0xFFFCD34D));
        styles.Add(CreateLabelColorStyle("lbl-net", 0xFFC4B5FD));
        styles.Add(CreateLabelColorStyle("lbl-gpu", 0xFF5EEAD4));
        styles.Add(CreateLabelColorStyle("lbl-vram", 0xFF67E8F9));

        // With a monospace family, changing numbers keep their width; with character ellipsis,
        // overlong values are cut instead of overflowing their star column.
        styles.Add(new Style(x => x.OfType<TextBlock>().Class("metric-value"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.FontFamilyProperty, new FontFamily(MonospaceFonts)),
                new Setter(TextBlock.ForegroundProperty, DynamicBrush("TextPrimaryBrush")),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)
            }
        });

        // Stretches the 1 px divider to the row height, less 2 px at the top and bottom, at half
        // opacity.
        styles.Add(new Style(x => x.OfType<Border>().Class("metric-divider"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 1d),
                new Setter(Border.BackgroundProperty, DynamicBrush("DividerBrush")),
                new Setter(Visual.OpacityProperty, 0.5),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2))
            }
        });
    }

    /// <summary>
    /// The pseudoClass argument, such as ":pointerover" or ":pressed", goes to Class, which treats
    /// a leading colon as a pseudo-class rather than a style class.
    /// </summary>
    private static Style CreatePresenterStyle(string buttonClass, string pseudoClass, string backgroundKey)
    {
        return new Style(x => x.OfType<Button>().Class(buttonClass).Class(pseudoClass).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, DynamicBrush(backgroundKey)),
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(6))
            }
        };
    }

    /// <summary>
    /// The uint is a packed ARGB value; one immutable brush per style is shared by every label that
    /// matches it.
    /// </summary>
    private static Style CreateLabelColorStyle(string labelClass, uint color)
    {
        return new Style(x => x.OfType<TextBlock>().Class(labelClass))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(color)) }
        };
    }

    /// <summary>
    /// When passed to Bind or used as a Setter value, the extension resolves the key up the
    /// resource tree and follows later changes to that resource, so brushes update if the
    /// dictionaries change.
    /// </summary>
    private static DynamicResourceExtension DynamicBrush(string key)
    {
        return new DynamicResourceExtension(key);
    }

    /// <summary>
    /// The transparent background makes the whole header hit-testable, empty space included, so the
    /// constructor's move handler fires anywhere on it. Presses on the buttons are handled by the
    /// buttons and do not start a move.
    /// </summary>
    private static Grid CreateHeader(NameScope nameScope)
    {
        var header = new Grid
        {
            Name = "HeaderGrid",
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(12, 8, 8, 4),
            Background = Brushes.Transparent
        };
        Grid.SetRow(header, 0);
        nameScope.Register("HeaderGrid", header);

        var appIcon = CreateGlyph("fa-solid fa-rocket", 13, "AccentBrush");
        Grid.SetColumn(appIcon, 0);
        appIcon.VerticalAlignment = VerticalAlignment.Center;
        appIcon.Margin = new Thickness(0, 0, 8, 0);
        header.Children.Add(appIcon);

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, DynamicBrush("TextPrimaryBrush"));
        header.Children.Add(title);

        // Both chevrons sit in one Panel cell and bind to opposite values of IsExpanded, so only
        // one shows at a time; the leading ! in the path negates the boolean.
        var expandIcon = CreateGlyph("fa-solid fa-chevron-down", 10, "TextSecondaryBrush");
        expandIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        var collapseIcon = CreateGlyph("fa-solid fa-chevron-up", 10, "TextSecondaryBrush");
        collapseIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        var expandGlyphs = new Panel { Children = { expandIcon, collapseIcon } };
        header.Children.Add(CreateHeaderButton(2, "ToggleExpandedCommand", "Show more / less detail", expandGlyphs));

        header.Children.Add(CreateHeaderButton(3, "OpenOutputCommand", "Open output in a separate window",
            CreateGlyph("fa-solid fa-terminal", 11, "TextSecondaryBrush")));

        // The extra icon-btn-danger class brings in the error-coloured hover and pressed styles on
        // top of icon-btn.
        var stopButton = CreateHeaderButton(4, "StopCommand", "Stop project", CreateGlyph("fa-solid fa-stop", 11, "ErrorBrush"));
        stopButton.Classes.Add("icon-btn-danger");
        header.Children.Add(stopButton);

        header.Children.Add(CreateHeaderButton(5, "HideCommand", "Hide floating window",
            CreateGlyph("fa-solid fa-eye-slash", 11, "TextSecondaryBrush")));

        return header;
    }

    /// <summary>
    /// Places the button in the given header column with the shared icon-btn look; the command is
    /// bound by path from the DataContext, and the tooltip is fixed text.
    /// </summary>
    private static Button CreateHeaderButton(int column, string commandPath, string toolTip, object content)
    {
        var button = new Button { Margin = new Thickness(2, 0, 2, 0), Content = content };
        Grid.SetColumn(button, column);
        button.Classes.Add("icon-btn");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    /// <summary>
    /// The value is an icon class string such as "fa-solid fa-rocket"; the foreground follows the
    /// named brush resource dynamically.
    /// </summary>
    private static FaIcon CreateGlyph(string value, double fontSize, string brushKey)
    {
        var icon = new FaIcon { Value = value, FontSize = fontSize };
        icon.Bind(TemplatedControl.ForegroundProperty, DynamicBrush(brushKey));
        return icon;
    }

    /// <summary>
    /// Horizontal 1 px rule for the card grid; with a visibility path it shows and hides together
    /// with the section bound to the same flag.
    /// </summary>
    private static Border CreateRowDivider(int row, Thickness margin, string? visibilityPath)
    {
        var divider = new Border { Height = 1, Margin = margin };
        Grid.SetRow(divider, row);
        divider.Bind(Border.BackgroundProperty, DynamicBrush("DividerBrush"));
        if (visibilityPath != null)
        {
            divider.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        }
        return divider;
    }

    private static Border CreateColumnDivider(int column)
    {
        var divider = new Border();
        Grid.SetColumn(divider, column);
        divider.Classes.Add("metric-divider");
        return divider;
    }

    /// <summary>
    /// Either argument may be null: without a colour class the label keeps the muted metric-label
    /// foreground, and without text the caller binds the text itself.
    /// </summary>
    private static TextBlock CreateMetricLabel(string? text, string? colorClass)
    {
        var label = new TextBlock();
        label.Classes.Add("metric-label");
        if (colorClass != null)
        {
            label.Classes.Add(colorClass);
        }
        if (text != null)
        {
            label.Text = text;
        }
        return label;
    }

    /// <summary>
    /// Stacks a caption over its value with 2 px spacing; each caller passes zero margin on the
    /// outer side of the first and last columns.
    /// </summary>
    private static StackPanel CreateMetricColumn(int column, Thickness margin, TextBlock label, Control value)
    {
        var panel = new StackPanel { Spacing = 2, Margin = margin };
        Grid.SetColumn(panel, column);
        panel.Children.Add(label);
        panel.Children.Add(value);
        return panel;
    }

    private static TextBlock CreatePlainValue(string valuePath)
    {
        var value = new TextBlock();
        value.Classes.Add("metric-value");
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        return value;
    }

    /// <summary>
    /// The value sits in a star column and the icon in an Auto column, so long text is trimmed
    /// before it pushes the icon out. One trend property feeds two bindings through the same
    /// converter: parameter "icon" selects the glyph and "brush" selects its colour.
    /// </summary>
    private static Grid CreateTrendValue(string valuePath, string trendPath, IValueConverter? trendConverter)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var value = new TextBlock();
        value.Classes.Add("metric-value");
        Grid.SetColumn(value, 0);
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        grid.Children.Add(value);

        var trend = new FaIcon
        {
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        };
        Grid.SetColumn(trend, 1);
        trend.Bind(FaIcon.ValueProperty, new Binding(trendPath) { Converter = trendConverter, ConverterParameter = "icon" });
        trend.Bind(TemplatedControl.ForegroundProperty, new Binding(trendPath) { Converter = trendConverter, ConverterParameter = "brush" });
        grid.Children.Add(trend);

        return grid;
    }

    /// <summary>
    /// AlertSeverity goes through the severity converter three times: with parameter "soft" for the
    /// fill, and with no parameter for both the border and the icon, so those two share one
    /// converted brush.
    /// </summary>
    private static Border CreateAlertBanner(IValueConverter? severityConverter)
    {
        var alertBorder = new Border
        {
            Margin = new Thickness(12, 4, 12, 4),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            BorderThickness = new Thickness(1)
        };
        Grid.SetRow(alertBorder, 5);
        alertBorder.Bind(Visual.IsVisibleProperty, new Binding("HasAlert"));
        alertBorder.Bind(Border.BackgroundProperty, new Binding("AlertSeverity") { Converter = severityConverter, ConverterParameter = "soft" });
        alertBorder.Bind(Border.BorderBrushProperty, new Binding("AlertSeverity") { Converter = severityConverter });

        var alertIcon = new FaIcon
        {
            Value = "fa-solid fa-triangle-exclamation",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        alertIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("AlertSeverity") { Converter = severityConverter });

        var alertText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brushes.Black
        };
        // The text colour is fixed black rather than a theme resource, so it does not follow theme
        // brush changes.
        alertText.Bind(TextBlock.TextProperty, new Binding("AlertText"));

        alertBorder.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { alertIcon, alertText }
        };

        return alertBorder;
    }
}
