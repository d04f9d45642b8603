using System.Globalization;
using Dallazo.Core.Models;

namespace Dallazo.Core.Stats;

/// <summary>
/// How one delta is shown. PercentDelta is set only when the percent is reliable (the baseline
/// reaches the floor); AbsoluteDelta (observed − baseline) whenever both values are known.
/// </summary>
public sealed record DeltaPresentation(
    DeltaTrend Trend,
    DeltaPresentationMode Mode,
    string PrimaryLabel,
    string? SecondaryLabel,
    double? PercentDelta,
    double? AbsoluteDelta);

/// <summary>
/// Shared formatting of a metric's change against its baseline, so every page shows the same
/// labels: a signed percent when the baseline is large enough for one, else the absolute change
/// in the metric's unit, and a flat trend for changes inside the flat band or under the floor.
/// </summary>
public static class DeltaPresenter
{
    internal enum DeltaUnit { Number, Percent, Bytes, BytesPerSec }

    public static DeltaPresentation Build(
        AnomalyMetric metric,
        double? deltaPercent,
        double? baseline,
        double? observed,
        DeltaPresenterOptions options)
    {
        double? absolute = baseline is { } b && observed is { } o ? o - b : null;
        if (deltaPercent is null && absolute is null)
            return new DeltaPresentation(DeltaTrend.Unknown, DeltaPresentationMode.Unavailable, "—", null, null, null);

        var unit = UnitOf(metric);
        var floor = options.FloorFor(metric);
        // A percent against a baseline under the floor (e.g. 0.2 % → 3 % CPU) reads as a huge
        // swing, so it is not used.
        var percentReliable = deltaPercent is not null && (floor <= 0 || baseline is null || baseline >= floor);

        var significant = (!percentReliable || Math.Abs(deltaPercent!.Value) >= options.FlatPercent)
                          && (absolute is null || floor <= 0 || Math.Abs(absolute.Value) >= floor)
                          && (absolute ?? deltaPercent) != 0;

        var sign = absolute ?? deltaPercent!.Value;
        var trend = !significant ? DeltaTrend.Flat : sign > 0 ? DeltaTrend.Up : DeltaTrend.Down;
        var mode = !significant ? DeltaPresentationMode.Flat
            : percentReliable ? DeltaPresentationMode.Percent
            : deltaPercent is null ? DeltaPresentationMode.AbsoluteOnly
            : DeltaPresentationMode.Absolute;

        var primary = percentReliable
            ? FormatPercent(deltaPercent!.Value)
            : FormatValue(absolute!.Value, unit, signed: true);
        string? secondary = baseline is { } from && observed is { } to
            ? $"{FormatValue(from, unit, signed: false)} → {FormatValue(to, unit, signed: false)}"
            : null;

        return new DeltaPresentation(trend, mode, primary, secondary,
            percentReliable ? deltaPercent : null, absolute);
    }

    internal static DeltaUnit UnitOf(AnomalyMetric metric) => metric switch
    {
        AnomalyMetric.Cpu or AnomalyMetric.LaunchPeakCpu or AnomalyMetric.GpuPercent => DeltaUnit.Percent,
        AnomalyMetric.MemoryAvg or AnomalyMetric.MemoryPeak or AnomalyMetric.LaunchPeakMemory
            or AnomalyMetric.GpuDedicatedVram or AnomalyMetric.GpuSharedVram => DeltaUnit.Bytes,
        AnomalyMetric.DiskRead or AnomalyMetric.DiskWrite
            or AnomalyMetric.NetworkSent or AnomalyMetric.NetworkReceived => DeltaUnit.BytesPerSec,
        _ => DeltaUnit.Number,
    };

    private static string FormatPercent(double percent) =>
        string.Format(CultureInfo.CurrentCulture, "{0:+0.#;-0.#;0}%", percent);

    private static string FormatValue(double value, DeltaUnit unit, bool signed)
    {
        var prefix = signed && value > 0 ? "+" : value < 0 ? "-" : string.Empty;
        var magnitude = Math.Abs(value);
        return unit switch
        {
            DeltaUnit.Percent => prefix + string.Format(CultureInfo.CurrentCulture, "{0:0.#} pts", magnitude),
            DeltaUnit.Bytes => prefix + FormatBytes(magnitude),
            DeltaUnit.BytesPerSec => prefix + FormatBytes(magnitude) + "/s",
            _ => prefix + string.Format(CultureInfo.CurrentCulture, "{0:0.#}", magnitude),
        };
    }

    private static string FormatBytes(double bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        var i = 0;
        while (bytes >= 1024 && i < units.Length - 1)
        {
            bytes /= 1024;
            i++;
        }
        return string.Format(CultureInfo.CurrentCulture, i == 0 ? "{0:0} {1}" : "{0:0.#} {1}", bytes, units[i]);
    }
}
