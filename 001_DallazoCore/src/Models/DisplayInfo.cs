namespace Dallazo.Core.Models;

/// <summary>
/// Physical monitor properties captured by the display probe.
/// </summary>
public readonly record struct DisplayInfo(string Name)
{
    public string? Manufacturer { get; init; }

    public bool IsPrimary { get; init; }

    /// <summary>
    /// Connection classification, or null when unknown.
    /// </summary>
    public string? ConnectionType { get; init; }

    /// <summary>
    /// Null when unknown, as with ConnectionType; the same holds for each nullable size, rate and
    /// depth below.
    /// </summary>
    public int? CurrentWidth { get; init; }

    public int? CurrentHeight { get; init; }

    /// <summary>
    /// Kept apart from the current mode, which may differ.
    /// </summary>
    public int? NativeWidth { get; init; }

    public int? NativeHeight { get; init; }

    public int? CurrentRefreshHz { get; init; }

    public int? MaxRefreshHz { get; init; }

    public int? BitDepth { get; init; }

    public double? DiagonalInches { get; init; }

    public int? ManufactureYear { get; init; }
}
