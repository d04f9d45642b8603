/*
 * Static factories that each return a new resource for the floating monitor window: two value
 * converters and six solid-colour brushes, none of which reads the service provider argument.
 */
using Dallazo.Desktop.Converters;
using Avalonia.Controls;
using Avalonia.Media;
using System;

namespace Dallazo.Desktop.Views;

public partial class FloatingMonitorWindow : Window
{
    private static object CreateSeverityBrushConverter(IServiceProvider? serviceProvider)
    {
        return new AnomalySeverityToBrushConverter();
    }

    private static object CreateTrendConverter(IServiceProvider? serviceProvider)
    {
        return new MetricTrendConverter();
    }

    private static object CreateCardBackgroundBrush(IServiceProvider? serviceProvider)
    {
        // Color.FromUInt32 reads the value as 0xAARRGGBB, so the leading FF makes this brush fully
        // opaque.
        return new SolidColorBrush { Color = Color.FromUInt32(0xFF141C2B) };
    }

    private static object CreateCardBorderBrush(IServiceProvider? serviceProvider)
    {
        // Alpha 0x2E is 46 of 255, about 18% opacity, so the border is a faint white over whatever
        // lies beneath.
        return new SolidColorBrush { Color = Color.FromUInt32(0x2EFFFFFF) };
    }

    private static object CreateDividerBrush(IServiceProvider? serviceProvider)
    {
        // Alpha 0x22 (34 of 255, about 13%) keeps dividers fainter than the card border.
        return new SolidColorBrush { Color = Color.FromUInt32(0x22FFFFFF) };
    }

    private static object CreateTextPrimaryBrush(IServiceProvider? serviceProvider)
    {
        return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
    }

    private static object CreateTextSecondaryBrush(IServiceProvider? serviceProvider)
    {
        return new SolidColorBrush { Color = Color.FromUInt32(0xFFE5ECF5) };
    }

    private static object CreateTextMutedBrush(IServiceProvider? serviceProvider)
    {
        return new SolidColorBrush { Color = Color.FromUInt32(0xFFC2CEDE) };
    }
}
