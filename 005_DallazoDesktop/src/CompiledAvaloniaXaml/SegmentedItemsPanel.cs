using System;
using Avalonia.Controls;
using Avalonia.Layout;

namespace CompiledAvaloniaXaml;

/// <summary>
/// Items panel of the segmented list box (<c>ListBox.segmented</c> in <see cref="AppStyles"/>): the
/// segments sit side by side in one row, as the pills on the track.
/// </summary>
internal static class SegmentedItemsPanel
{
    public static object Build(IServiceProvider serviceProvider)
        => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
}
