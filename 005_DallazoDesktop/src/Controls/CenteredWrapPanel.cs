using Avalonia;
using Avalonia.Controls;

namespace Dallazo.Desktop.Controls;

/// <summary>
/// Lays its children out left to right, wrapping onto a new row when the next child no longer
/// fits, and centres each row in the width it is given (the Stats page's summary rail, streak chain
/// and achievement cards).
/// </summary>
public sealed class CenteredWrapPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0, height = 0, rowWidth = 0, rowHeight = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            var size = child.DesiredSize;
            if (rowWidth > 0 && rowWidth + size.Width > availableSize.Width)
            {
                width = Math.Max(width, rowWidth);
                height += rowHeight;
                rowWidth = rowHeight = 0;
            }

            rowWidth += size.Width;
            rowHeight = Math.Max(rowHeight, size.Height);
        }

        return new Size(Math.Max(width, rowWidth), height + rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var row = new List<Control>();
        double top = 0, rowWidth = 0, rowHeight = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            if (row.Count > 0 && rowWidth + size.Width > finalSize.Width)
            {
                ArrangeRow(row, finalSize.Width, rowWidth, top, rowHeight);
                top += rowHeight;
                row.Clear();
                rowWidth = rowHeight = 0;
            }

            row.Add(child);
            rowWidth += size.Width;
            rowHeight = Math.Max(rowHeight, size.Height);
        }

        ArrangeRow(row, finalSize.Width, rowWidth, top, rowHeight);
        return finalSize;
    }

    private static void ArrangeRow(List<Control> row, double width, double rowWidth, double top, double rowHeight)
    {
        var left = Math.Max(0, (width - rowWidth) / 2);
        foreach (var child in row)
        {
            child.Arrange(new Rect(left, top, child.DesiredSize.Width, rowHeight));
            left += child.DesiredSize.Width;
        }
    }
}
