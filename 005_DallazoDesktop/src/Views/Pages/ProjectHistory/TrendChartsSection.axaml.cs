/*
 * Builds the project-history trend section entirely in code: a heading, a card shown when there is
 * too little data, and a chart area with two pill selectors above four metric chart cards. What
 * shows is driven by the data context. Flags such as ShowTrendArea, IsSparse, HasTrend and the
 * per-metric selection flags toggle visibility, and the two pill rows write the chosen metric and
 * bucket indices back two-way. Each chart card stacks a bound live chart and a locked card with
 * fixed sample data in the same cell, and CanSeeTrendCharts picks which one is visible. Text and
 * brushes come from dynamic resources, so they follow resource changes without rebuilding the
 * tree.
 */
using System;
using System.Collections;
using Dallazo.Desktop.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using Projektanker.Icons.Avalonia;

namespace Dallazo.Desktop.Views.Pages.ProjectHistory;

public partial class TrendChartsSection : UserControl
{
    /// <summary>
    /// There is no markup: the section builds itself. The style builder leaves the service
    /// provider unused, so the app's container is passed when there is one.
    /// </summary>
    public TrendChartsSection()
    {
        // If Application.Current is not an App, the conditional access yields null, and the
        // null-forgiving operator only silences the compiler warning. Populate still receives
        // null.
        Populate((Application.Current as App)?.Services!, this);
    }

    /// <summary>
    /// Adds section-scoped styles first, then replaces Content with a newly built tree. None of the
    /// bindings set a Source, so each resolves against the DataContext inherited by the section.
    /// </summary>
    internal static void Populate(IServiceProvider serviceProvider, TrendChartsSection section)
    {
        var styles = new Styles();
        // Styles go into the section's own collection, so the class selectors used below
        // (section-head, history-chart-card, history-pills and others) take effect only inside
        // this subtree.
        AppStyles.PopulateProjectHistory(serviceProvider, styles);
        section.Styles.Add(styles);

        var root = new StackPanel { Spacing = 14, Margin = new Thickness(0, 0, 0, 20) };
        // Hiding the root hides the heading too, so the whole section collapses when ShowTrendArea
        // is false.
        root.Bind(Visual.IsVisibleProperty, new Binding("ShowTrendArea"));
        section.Content = root;

        var head = new StackPanel();
        head.Classes.Add("section-head");
        var headIcon = new Icon { Value = "fa-solid fa-chart-line", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        BindResource(headIcon, TemplatedControl.ForegroundProperty, "AccentBrush");
        head.Children.Add(headIcon);
        var headLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        headLabel.Classes.Add("label");
        BindResource(headLabel, TextBlock.TextProperty, "ProjectHistory_SectionTrends");
        head.Children.Add(headLabel);
        root.Children.Add(head);

        var sparseCard = new Border();
        sparseCard.Classes.Add("history-chart-card");
        // The sparse card (IsSparse) and the chart panel (HasTrend) are bound independently.
        // Nothing here keeps them exclusive, so the view model decides whether both, one or
        // neither shows.
        sparseCard.Bind(Visual.IsVisibleProperty, new Binding("IsSparse"));
        var sparsePanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12,
            Margin = new Thickness(0, 40, 0, 40),
            MinHeight = 160
        };
        var sparseBadge = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(16),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(sparseBadge, Border.BackgroundProperty, "AccentSoftBrush");
        var sparseIcon = new Icon
        {
            Value = "fa-solid fa-chart-line",
            FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(sparseIcon, TemplatedControl.ForegroundProperty, "AccentBrush");
        sparseBadge.Child = sparseIcon;
        sparsePanel.Children.Add(sparseBadge);
        var sparseHint = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 380,
            TextAlignment = TextAlignment.Center,
            LineHeight = 20
        };
        sparseHint.Classes.Add("muted");
        BindResource(sparseHint, TextBlock.TextProperty, "ProjectHistory_SparseHint");
        sparsePanel.Children.Add(sparseHint);
        sparseCard.Child = sparsePanel;
        root.Children.Add(sparseCard);

        var charts = new StackPanel { Spacing = 14 };
        charts.Bind(Visual.IsVisibleProperty, new Binding("HasTrend"));

        // With the Auto,*,Auto columns, the metric pills sit in column 0 and the bucket pills in
        // column 2. The star column takes the leftover width and pushes the two rows to opposite
        // edges.
        var selectors = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        // The order in which pills are added defines the indices written to SelectedChartTabIndex:
        // CPU 0, RAM 1, Network 2, GPU 3.
        var metricPills = CreatePills(0, HorizontalAlignment.Left, "SelectedChartTabIndex");
        AddPill(metricPills, "ProjectHistory_CpuTitle");
        AddPill(metricPills, "ProjectHistory_RamTitle");
        AddPill(metricPills, "ProjectHistory_NetworkTitle");
        var gpuPill = AddPill(metricPills, "ProjectHistory_GpuTitle");
        // Hiding the GPU pill leaves it in Items, so the indices of the other pills stay the same
        // whether or not HasGpu is true.
        gpuPill.Bind(Visual.IsVisibleProperty, new Binding("HasGpu"));
        selectors.Children.Add(metricPills);

        // The bucket indices follow the same rule: Session 0, Hourly 1, Daily 2 in
        // SelectedTrendBucketIndex.
        var bucketPills = CreatePills(2, HorizontalAlignment.Right, "SelectedTrendBucketIndex");
        AddPill(bucketPills, "ProjectHistory_TrendBucket_Session");
        AddPill(bucketPills, "ProjectHistory_TrendBucket_Hourly");
        AddPill(bucketPills, "ProjectHistory_TrendBucket_Daily");
        selectors.Children.Add(bucketPills);
        charts.Children.Add(selectors);

        // Only the CPU card passes a maximum of 100, which pins its scale to a percentage range.
        // The other cards pass null and scale automatically.
        charts.Children.Add(CreateChartCard(
            "IsCpuChartSelected", CreateCardTitle("ProjectHistory_CpuTitle"), "OverallAvgCpuLabel",
            "CpuSeries", "CpuAnnotations", "CpuBaselineReference",
            100, "{0:0} %", "ProjectHistory_CpuSeriesLabel", "AccentBrush", SampleTrendData.Cpu));

        charts.Children.Add(CreateChartCard(
            "IsRamChartSelected", CreateCardTitle("ProjectHistory_RamTitle"), "OverallAvgRamLabel",
            "RamSeries", "RamAnnotations", "RamBaselineReferenceMb",
            null, "{0:0} MB", "ProjectHistory_RamSeriesLabel", "SuccessBrush", SampleTrendData.Memory));

        // The network title is wrapped in a horizontal row, while the other cards pass their
        // TextBlock title directly as the header's first column.
        var networkTitle = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        networkTitle.Children.Add(CreateCardTitle("ProjectHistory_NetworkTitle"));
        charts.Children.Add(CreateChartCard(
            "IsNetworkChartSelected", networkTitle, "TotalNetworkLabel",
            "NetworkSeries", "NetworkAnnotations", "NetworkBaselineReferenceMb",
            null, "{0:0.#} MB", "ProjectHistory_NetworkSeriesLabel", "WarningBrush", SampleTrendData.Network));

        // The GPU card reuses the memory sample data and the SuccessBrush stroke, so its locked
        // preview looks like the RAM one.
        charts.Children.Add(CreateChartCard(
            "IsGpuChartSelected", CreateCardTitle("ProjectHistory_GpuTitle"), "OverallAvgGpuVramLabel",
            "GpuVramSeries", "GpuVramAnnotations", "GpuVramBaselineReferenceMb",
            null, "{0:0} MB", "ProjectHistory_GpuSeriesLabel", "SuccessBrush", SampleTrendData.Memory));

        root.Children.Add(charts);
    }

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // A DynamicResourceExtension binding looks the key up through the target's resource scope
        // and updates whenever that resource changes.
        target.Bind(property, new DynamicResourceExtension(key));
    }

    private static ListBox CreatePills(int column, HorizontalAlignment alignment, string selectedIndexPath)
    {
        var pills = new ListBox { HorizontalAlignment = alignment, ItemsPanel = CreatePillsPanel() };
        Grid.SetColumn(pills, column);
        pills.Classes.Add("history-pills");
        // TwoWay mode lets a pill click update the view model and lets a view model change move
        // the selection.
        pills.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding(selectedIndexPath) { Mode = BindingMode.TwoWay });
        return pills;
    }

    private static ListBoxItem AddPill(ListBox pills, string titleKey)
    {
        var pill = new ListBoxItem();
        // The pill content is a resource string rather than fixed text, so it follows changes to
        // that resource.
        BindResource(pill, ContentControl.ContentProperty, titleKey);
        pills.Items.Add(pill);
        return pill;
    }

    /// <summary>
    /// The pills sit in one horizontal row; their spacing comes from the pill style's margin.
    /// </summary>
    private static ITemplate<Panel?> CreatePillsPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    private static TextBlock CreateCardTitle(string titleKey)
    {
        var title = new TextBlock();
        title.Classes.Add("chart-card-title");
        BindResource(title, TextBlock.TextProperty, titleKey);
        return title;
    }

    private static TextBlock CreateDateLabel(int column, HorizontalAlignment alignment, string textPath)
    {
        var label = new TextBlock { HorizontalAlignment = alignment };
        Grid.SetColumn(label, column);
        label.Classes.Add("chart-date-label");
        label.Bind(TextBlock.TextProperty, new Binding(textPath));
        return label;
    }

    /// <summary>
    /// Either fixes the top of the Y axis or turns on auto-scaling, never both. For example, the
    /// CPU card's 100 sets MaxValue to 100 and leaves AutoScaleY at its default, while null sets
    /// only AutoScaleY.
    /// </summary>
    private static void ApplyScale(LiveLineChart chart, double? maxValue)
    {
        if (maxValue.HasValue)
        {
            chart.MaxValue = maxValue.Value;
        }
        else
        {
            chart.AutoScaleY = true;
        }
    }

    private static Border CreateChartCard(
        string visiblePath,
        Control title,
        string summaryPath,
        string valuesPath,
        string annotationsPath,
        string baselinePath,
        double? maxValue,
        string axisLabelFormat,
        string seriesLabelKey,
        string strokeKey,
        IEnumerable sampleValues)
    {
        var card = new Border();
        card.Classes.Add("history-chart-card");
        card.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

        // Rows: the header (Auto), the chart body (*), then the date labels (Auto). The body has a
        // fixed height of 220, so every card keeps the same chart height.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 14) };
        Grid.SetRow(header, 0);
        Grid.SetColumn(title, 0);
        header.Children.Add(title);
        var summary = new TextBlock();
        Grid.SetColumn(summary, 1);
        summary.Classes.Add("chart-card-summary");
        summary.Bind(TextBlock.TextProperty, new Binding(summaryPath));
        header.Children.Add(summary);
        layout.Children.Add(header);

        var body = new Grid { Height = 220 };
        Grid.SetRow(body, 1);

        var chart = new LiveLineChart();
        // Values, annotations and the baseline are bound by path, so each card reads its own
        // series from the data context. Annotation markers always use WarningBrush.
        chart.Bind(LiveLineChart.ValuesProperty, new Binding(valuesPath));
        chart.Bind(LiveLineChart.AnnotationsProperty, new Binding(annotationsPath));
        chart.Bind(LiveLineChart.BaselineValueProperty, new Binding(baselinePath));
        ApplyScale(chart, maxValue);
        chart.ShowAreaFill = true;
        chart.ShowAxisLabels = true;
        chart.ShowLatestDot = false;
        chart.EnableTooltip = true;
        chart.AxisLabelFormat = axisLabelFormat;
        BindResource(chart, LiveLineChart.PrimarySeriesLabelProperty, seriesLabelKey);
        BindResource(chart, LiveLineChart.AnnotationBrushProperty, "WarningBrush");
        BindResource(chart, LiveLineChart.StrokeBrushProperty, strokeKey);
        // The live chart and the locked card are both added to the body grid with no row or column
        // set, so they overlap in one cell, and only visibility separates them.
        chart.Bind(Visual.IsVisibleProperty, new Binding("CanSeeTrendCharts"));
        body.Children.Add(chart);

        var locked = new ProLockedCard();
        BindResource(locked, ProLockedCard.HeadlineProperty, "Pro_Locked_Headline");
        BindResource(locked, ProLockedCard.DescriptionProperty, "Pro_Locked_Trends_Description");
        // The locked card's upgrade action comes from the data context's UpgradeCommand, the same
        // one for all four cards.
        locked.Bind(ProLockedCard.UpgradeCommandProperty, new Binding("UpgradeCommand"));
        // The "!" prefix negates the binding, so exactly one of the live chart and the locked card
        // is visible for any value of CanSeeTrendCharts.
        locked.Bind(Visual.IsVisibleProperty, new Binding("!CanSeeTrendCharts"));
        // The sample chart's values are assigned once rather than bound, so the preview stays
        // fixed whatever the data context holds. Axis labels and the tooltip are turned off for
        // it.
        var sample = new LiveLineChart();
        locked.SampleContent = sample;
        sample.Values = sampleValues;
        ApplyScale(sample, maxValue);
        sample.ShowAreaFill = true;
        sample.ShowAxisLabels = false;
        sample.ShowLatestDot = false;
        sample.EnableTooltip = false;
        BindResource(sample, LiveLineChart.StrokeBrushProperty, strokeKey);
        body.Children.Add(locked);
        layout.Children.Add(body);

        // Three equal columns with left, center and right alignment place the start, middle and
        // end date labels under the chart's left edge, center and right edge.
        var dates = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), Margin = new Thickness(0, 6, 0, 0) };
        Grid.SetRow(dates, 2);
        dates.Children.Add(CreateDateLabel(0, HorizontalAlignment.Left, "ChartDateStartLabel"));
        dates.Children.Add(CreateDateLabel(1, HorizontalAlignment.Center, "ChartDateMidLabel"));
        dates.Children.Add(CreateDateLabel(2, HorizontalAlignment.Right, "ChartDateEndLabel"));
        layout.Children.Add(dates);

        // The layout grid becomes the card's only child, and the card is returned for the caller
        // to add to the chart panel.
        card.Child = layout;
        return card;
    }
}
