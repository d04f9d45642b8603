using Dallazo.Desktop.Converters;
using Avalonia.Controls;
using Avalonia.Media;
using System;

namespace Dallazo.Desktop.Views;

public partial class FloatingMonitorWindow : Window
{
    private class AnomalySeverityConverterBuilder
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            // Each call creates a new converter; nothing is cached here.
            return new AnomalySeverityToBrushConverter();
        }
    }

    private class MetricTrendConverterBuilder
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            return new MetricTrendConverter();
        }
    }

    private class ArgbBrushFF141C2BBuilder
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            // The leading FF alpha makes this background fully opaque.
            return new SolidColorBrush { Color = Color.FromUInt32(0xFF141C2B) };
        }
    }

    private class ArgbBrush2EFFFFFFBuilder
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            // Color.FromUInt32 reads the value as ARGB, so the top byte 0x2E sets alpha: 46/255,
            // about 18% opaque white over whatever lies beneath.
            return new SolidColorBrush { Color = Color.FromUInt32(0x2EFFFFFF) };
        }
    }

    private class ArgbBrush22FFFFFFBuilder
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            // Alpha 0x22 is 34/255, about 13%, a fainter white than the 0x2E overlay.
            return new SolidColorBrush { Color = Color.FromUInt32(0x22FFFFFF) };
        }
    }

    private class WhiteBrushBuilder
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }
    }

    private class ArgbBrushFFE5ECF5Builder
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFE5ECF5) };
        }
    }

    private class ArgbBrushFFC2CEDEBuilder
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFC2CEDE) };
        }
    }
}
