/*
 * Builds a row of five stat cards in code by nesting Avalonia controls inside bordered cards and
 * binding their text, colours and visibility to properties reached through the data context.
 * PopulateLayout first gives the row its styles and a resource dictionary, then builds the outer
 * grid, then fills each card's three body rows: label, value area and detail row. CreateValueLine
 * and CreateRateLine build the value lines, and each one ends with a trend icon from
 * CreateTrendIcon. Every path-based binding on the stat cards comes from CreateBinding, which
 * resolves converters by key through FindConverter when the binding is created.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using Projektanker.Icons.Avalonia;

namespace Dallazo.Desktop.Views.Pages.Monitor;

/// <summary>
/// Stat-card row showing CPU %, Memory MB, network and disk throughput and,
/// when a GPU is present, GPU % and VRAM. Each card shows a trend marker and
/// an optional average / peak detail row.
/// </summary>
public partial class TopStatsRow : UserControl
{
    /// <summary>
    /// Font fallback list handed to FontFamily. Avalonia uses the first installed name, and the
    /// generic monospace family is the last fallback, so rate digits keep a fixed width.
    /// </summary>
    private const string MonospaceFonts = "JetBrains Mono, Cascadia Mono, Consolas, SF Mono, Menlo, Monaco, monospace";
    /// <summary>
    /// Used as Binding.StringFormat with one decimal place, so a value of 42.345 shows as "42.3%".
    /// The bound value is shown as it is, with no scaling.
    /// </summary>
    private const string PercentFormat = "{0:0.0}%";
    /// <summary>
    /// Like PercentFormat, but the number is assumed to be in megabytes already: 1536.04 shows as
    /// "1536.0 MB".
    /// </summary>
    private const string MegabyteFormat = "{0:0.0} MB";
    private const string MemoryModeTip = "Switch the live RAM figure between the full process working set and the app's private working set (shared runtime pages excluded).";

    /// <summary>
    /// Builds the row; its bindings resolve against the Monitor page's view model.
    /// </summary>
    public TopStatsRow() => PopulateLayout((Application.Current as App)?.Services, this);

    /// <summary>
    /// The service provider may be null when Application.Current is not an App. It is only passed
    /// on to the AppStyles builders.
    /// </summary>
    internal static void PopulateLayout(IServiceProvider? serviceProvider, TopStatsRow row)
    {
        row.Styles.Add((IStyle)AppStyles.BuildStyles(serviceProvider));
        var resources = new ResourceDictionary();
        // The resources must be assigned before any CreateBinding call with a converter key.
        // FindConverter searches the row's resources at that moment, and a converter that is
        // missing then would fall back to the application lookup or stay null.
        resources.MergedDictionaries.Add((IResourceProvider)AppStyles.BuildResources(serviceProvider));
        row.Resources = resources;

        // Four equal star columns hold CPU, memory, network and disk; the fifth, for the GPU,
        // takes its width from ShowGpuStats through the BoolToStarGridLength converter, so the other
        // cards share the width when no GPU is present.
        var root = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        // Columns 0 to 3 are the fixed cards. The GPU column is appended after them as index 4.
        for (var i = 0; i < 4; i++)
        {
            root.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        }
        var gpuColumn = new ColumnDefinition();
        // The column width binding alone does not hide the card, so the GPU card's own visibility
        // is bound to ShowGpuStats further down. A column definition has no data context of its
        // own, so the width binding reads the row's.
        var gpuWidth = CreateBinding(row, "DataContext.ShowGpuStats", converterKey: "BoolToStarGridLength");
        // With the row as the source, the path starts at the row, so "DataContext.ShowGpuStats"
        // reads the row's current data context.
        gpuWidth.Source = row;
        gpuColumn.Bind(ColumnDefinition.WidthProperty, gpuWidth);
        root.ColumnDefinitions.Add(gpuColumn);
        row.Content = root;

        // CPU
        var cpu = AddCard(root, 0, new Thickness(0, 0, 8, 0), out _);
        var cpuLabel = CreateLabel("Monitor_StatCpu");
        Grid.SetRow(cpuLabel, 0);
        cpu.Children.Add(cpuLabel);
        var cpuLine = CreateValueLine(row, "CpuStats", PercentFormat, colorByPercent: true);
        Grid.SetRow(cpuLine, 1);
        // The single-line value area is pinned at 32 pixels. The two-line stacks on the network,
        // disk and GPU cards size themselves.
        cpuLine.Height = 32;
        cpu.Children.Add(cpuLine);
        cpu.Children.Add(CreateDetailRow(
            CreateDetail("AVG", CreateBinding(row, "CpuStats.Average", PercentFormat)),
            CreateDetail("MAX", CreateBinding(row, "CpuStats.Peak", PercentFormat))));

        // Memory
        var memory = AddCard(root, 1, new Thickness(8, 0, 8, 0), out _);
        // The label fills the star column, and the mode toggle takes only the width it needs at
        // the right.
        var memoryHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetRow(memoryHeader, 0);
        var memoryLabel = CreateLabel("Monitor_StatMemory");
        memoryLabel.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(memoryLabel, 0);
        memoryHeader.Children.Add(memoryLabel);
        // MinHeight and MinWidth are zeroed so theme minimums cannot stretch the toggle past its
        // 18-pixel height. A corner radius of half that height, 9, makes the ends fully round.
        var memoryMode = new ToggleButton
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            MinHeight = 0,
            MinWidth = 0,
            Height = 18,
            Padding = new Thickness(7, 0, 7, 0),
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new CornerRadius(9),
        };
        Grid.SetColumn(memoryMode, 1);
        // TwoWay writes the toggle's checked state back to ShowPrivateMemory. The binding has no
        // source, so it resolves against the inherited data context.
        memoryMode.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowPrivateMemory") { Mode = BindingMode.TwoWay });
        // The toggle is shown only when HasPrivateMemory is true.
        memoryMode.Bind(Visual.IsVisibleProperty, new Binding("HasPrivateMemory"));
        memoryMode.Bind(ContentControl.ContentProperty, new Binding("MemoryModeLabel"));
        ToolTip.SetTip(memoryMode, MemoryModeTip);
        memoryHeader.Children.Add(memoryMode);
        memory.Children.Add(memoryHeader);
        // Memory is in megabytes, not a percentage, so colorByPercent is off and the text colour
        // comes from the stat-value class instead of PercentToBrush.
        var memoryLine = CreateValueLine(row, "ActiveMemoryStats", MegabyteFormat, colorByPercent: false);
        Grid.SetRow(memoryLine, 1);
        memoryLine.Height = 32;
        memory.Children.Add(memoryLine);
        memory.Children.Add(CreateDetailRow(
            CreateDetail("AVG", CreateBinding(row, "ActiveMemoryStats.Average", MegabyteFormat)),
            CreateDetail("MAX", CreateBinding(row, "ActiveMemoryStats.Peak", MegabyteFormat))));

        // Network
        var network = AddCard(root, 2, new Thickness(8, 0, 8, 0), out _);
        var networkLabel = CreateLabel("Monitor_StatNetwork");
        Grid.SetRow(networkLabel, 0);
        network.Children.Add(networkLabel);
        var networkLines = CreateLineStack();
        // Each rate line takes a direction glyph, the resource key of its brush, the stat path its
        // trend icon reads, and a ready-made value binding. Here the BytesPerSecond converter
        // formats the raw value.
        networkLines.Children.Add(CreateRateLine(row, "fa-solid fa-arrow-down", "AccentBrush", "NetworkReceivedStats",
            CreateBinding(row, "NetworkReceivedStats.Value", converterKey: "BytesPerSecond")));
        networkLines.Children.Add(CreateRateLine(row, "fa-solid fa-arrow-up", "WarningBrush", "NetworkSentStats",
            CreateBinding(row, "NetworkSentStats.Value", converterKey: "BytesPerSecond")));
        network.Children.Add(networkLines);
        network.Children.Add(CreateDetailRow(
            CreateDetail("PEAK ↓", CreateBinding(row, "NetworkReceivedStats.Peak", converterKey: "BytesPerSecond")),
            CreateDetail("PEAK ↑", CreateBinding(row, "NetworkSentStats.Peak", converterKey: "BytesPerSecond"))));

        // Disk
        var disk = AddCard(root, 3, new Thickness(8, 0, 0, 0), out _);
        var diskLabel = CreateLabel("Monitor_StatDisk");
        Grid.SetRow(diskLabel, 0);
        disk.Children.Add(diskLabel);
        var diskLines = CreateLineStack();
        diskLines.Children.Add(CreateRateLine(row, "fa-solid fa-arrow-down-long", "SuccessBrush", "DiskReadStats",
            CreateBinding(row, "DiskReadStats.Value", converterKey: "BytesPerSecond")));
        diskLines.Children.Add(CreateRateLine(row, "fa-solid fa-arrow-up-long", "ErrorBrush", "DiskWriteStats",
            CreateBinding(row, "DiskWriteStats.Value", converterKey: "BytesPerSecond")));
        disk.Children.Add(diskLines);
        disk.Children.Add(CreateDetailRow(
            CreateDetail("PEAK R", CreateBinding(row, "DiskReadStats.Peak", converterKey: "BytesPerSecond")),
            CreateDetail("PEAK W", CreateBinding(row, "DiskWriteStats.Peak", converterKey: "BytesPerSecond"))));

        // GPU
        var gpu = AddCard(root, 4, new Thickness(8, 0, 0, 0), out var gpuCard);
        // The border's visibility is bound here, not the inner grid's, so the whole card and its
        // margin vanish when ShowGpuStats is false.
        gpuCard.Bind(Visual.IsVisibleProperty, new Binding("ShowGpuStats"));
        var gpuLabel = CreateLabel("Monitor_StatGpu");
        Grid.SetRow(gpuLabel, 0);
        gpu.Children.Add(gpuLabel);
        var gpuLines = CreateLineStack();
        gpuLines.Children.Add(CreateValueLine(row, "GpuUtilizationStats", PercentFormat, colorByPercent: true));
        // VRAM reuses the rate-line layout but formats with MegabyteFormat directly instead of the
        // BytesPerSecond converter.
        gpuLines.Children.Add(CreateRateLine(row, "fa-solid fa-memory", "SuccessBrush", "GpuDedicatedVramStats",
            CreateBinding(row, "GpuDedicatedVramStats.Value", MegabyteFormat)));
        gpu.Children.Add(gpuLines);
        gpu.Children.Add(CreateDetailRow(
            CreateDetail("PEAK %", CreateBinding(row, "GpuUtilizationStats.Peak", PercentFormat)),
            CreateDetail("PEAK VRAM", CreateBinding(row, "GpuDedicatedVramStats.Peak", MegabyteFormat))));
    }

    /// <summary>
    /// Returns the card's body grid, whose rows are label (Auto), value area (star, taking the
    /// rest) and detail row (Auto). The enclosing Border is returned through card for callers that
    /// need to style or bind it.
    /// </summary>
    private static Grid AddCard(Grid root, int column, Thickness margin, out Border card)
    {
        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        card = new Border { Margin = margin, Child = body };
        card.Classes.Add("stat-card");
        Grid.SetColumn(card, column);
        root.Children.Add(card);
        return body;
    }

    private static TextBlock CreateLabel(string resourceKey)
    {
        var label = new TextBlock();
        label.Classes.Add("stat-label");
        // Binding to the resource observable makes the text follow the resource, so replacing the
        // entry under resourceKey updates the label.
        label.Bind(TextBlock.TextProperty, label.GetResourceObservable(resourceKey));
        return label;
    }

    private static StackPanel CreateLineStack()
    {
        // Placed in the body's star row, so it sits between the label and the detail row.
        var lines = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(lines, 1);
        return lines;
    }

    /// <summary>
    /// Builds a two-column line: the formatted value in the star column and a 14-point trend icon
    /// in the Auto column. statPath names the stat object, and ".Value" and ".Trend" are appended
    /// to it.
    /// </summary>
    private static Grid CreateValueLine(TopStatsRow row, string statPath, string format, bool colorByPercent)
    {
        var line = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var value = new TextBlock();
        value.Classes.Add("stat-value");
        Grid.SetColumn(value, 0);
        value.Bind(TextBlock.TextProperty, CreateBinding(row, statPath + ".Value", format));
        if (colorByPercent)
        {
            // Only percentage stats get a computed foreground. For the others the stat-value style
            // decides the colour.
            value.Bind(TextBlock.ForegroundProperty, CreateBinding(row, statPath + ".Value", converterKey: "PercentToBrush"));
        }
        line.Children.Add(value);
        line.Children.Add(CreateTrendIcon(row, statPath, 1, 14, new Thickness(8, 0, 0, 0)));
        return line;
    }

    /// <summary>
    /// Builds three columns: direction icon, value, trend icon. The value sits in the star column
    /// with character-ellipsis trimming, so a long rate string is cut short instead of pushing the
    /// trend icon out of the card.
    /// </summary>
    private static Grid CreateRateLine(TopStatsRow row, string glyph, string brushKey, string statPath, Binding valueBinding)
    {
        var line = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var direction = new Icon
        {
            Value = glyph,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        Grid.SetColumn(direction, 0);
        // The brush comes from the resource looked up by brushKey, so the icon colour follows
        // changes to that resource.
        direction.Bind(TemplatedControl.ForegroundProperty, direction.GetResourceObservable(brushKey));
        line.Children.Add(direction);

        var value = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily(MonospaceFonts),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("TextPrimaryBrush"));
        value.Bind(TextBlock.TextProperty, valueBinding);
        line.Children.Add(value);

        line.Children.Add(CreateTrendIcon(row, statPath, 2, 10, new Thickness(6, 0, 0, 0)));
        return line;
    }

    /// <summary>
    /// Both the glyph and the colour bind to the same Trend value through TrendConverter. The two
    /// bindings differ only in the converter parameter, "icon" or "brush".
    /// </summary>
    private static Icon CreateTrendIcon(TopStatsRow row, string statPath, int column, double fontSize, Thickness margin)
    {
        var icon = new Icon
        {
            FontSize = fontSize,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin,
        };
        Grid.SetColumn(icon, column);
        icon.Bind(Icon.ValueProperty, CreateBinding(row, statPath + ".Trend", converterKey: "TrendConverter", parameter: "icon"));
        icon.Bind(TemplatedControl.ForegroundProperty, CreateBinding(row, statPath + ".Trend", converterKey: "TrendConverter", parameter: "brush"));
        return icon;
    }

    /// <summary>
    /// Always holds exactly the two given items in row 2 of the card body.
    /// </summary>
    private static StackPanel CreateDetailRow(StackPanel first, StackPanel second)
    {
        var details = new StackPanel();
        details.Classes.Add("stat-detail-row");
        Grid.SetRow(details, 2);
        // Every detail row shares the HasSession flag, so average and peak figures are shown or
        // hidden on all cards at once.
        details.Bind(Visual.IsVisibleProperty, new Binding("HasSession"));
        details.Children.Add(first);
        details.Children.Add(second);
        return details;
    }

    private static StackPanel CreateDetail(string key, Binding valueBinding)
    {
        var item = new StackPanel { Spacing = 2 };
        // The caption is literal text such as "AVG" or "PEAK W", not a resource key, so unlike the
        // card labels it does not follow resource changes.
        var caption = new TextBlock { Text = key };
        caption.Classes.Add("stat-detail-key");
        item.Children.Add(caption);
        var value = new TextBlock();
        value.Classes.Add("stat-detail-val");
        value.Bind(TextBlock.TextProperty, valueBinding);
        item.Children.Add(value);
        return item;
    }

    /// <summary>
    /// Arguments left null leave the binding's defaults untouched. For example, CreateBinding(row,
    /// "CpuStats.Peak", PercentFormat) yields only a path and a StringFormat. The row is used only
    /// to resolve the converter, which is fixed once here. If no converter is found, the binding
    /// has none and passes the value through unconverted.
    /// </summary>
    private static Binding CreateBinding(TopStatsRow row, string path, string? format = null, string? converterKey = null, string? parameter = null)
    {
        var binding = new Binding(path);
        if (format != null)
        {
            binding.StringFormat = format;
        }
        if (converterKey != null)
        {
            binding.Converter = FindConverter(row, converterKey);
        }
        if (parameter != null)
        {
            binding.ConverterParameter = parameter;
        }
        return binding;
    }

    /// <summary>
    /// The row's own resources, including the merged AppStyles dictionary, are searched first, then
    /// the application's. If no resource exists under the key, or Application.Current is null, the
    /// result is null. A resource that is found but is not an IValueConverter also gives null,
    /// through the as cast.
    /// </summary>
    private static IValueConverter? FindConverter(TopStatsRow row, string key)
    {
        if (row.TryFindResource(key, out var value) || (Application.Current?.TryFindResource(key, out value) ?? false))
        {
            return value as IValueConverter;
        }
        return null;
    }
}
