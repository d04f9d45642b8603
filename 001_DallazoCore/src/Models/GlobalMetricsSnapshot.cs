using System.Collections.Generic;

namespace Dallazo.Core.Models;

/// <summary>
/// One GPU's utilization, temperature, VRAM, and clock/power readings. Every property
/// is nullable: a given sensor may not exist on a given machine or driver, and an
/// absent reading must stay distinguishable from a real zero.
/// </summary>
public readonly record struct GpuMetric(
    string Name,
    bool IsDedicated,
    double? LoadPercent,
    double? TempC,
    long? VramUsedBytes,
    long? VramTotalBytes)
{
    /// <summary>GPU core clock in MHz, when the driver reports one.</summary>
    public double? CoreClockMhz { get; init; }

    /// <summary>GPU memory (VRAM) clock in MHz, when the driver reports one.</summary>
    public double? MemoryClockMhz { get; init; }

    /// <summary>GPU board power draw in watts, when the driver reports one.</summary>
    public double? PowerW { get; init; }
}

/// <summary>
/// A whole-system metrics reading at one instant: CPU load/temperature/package power/
/// clock, every detected GPU's engine load, temperature, and VRAM, RAM in use, and
/// measured FPS when available. Every field is nullable: an absent reading must stay
/// distinguishable from a real zero.
/// </summary>
public sealed record GlobalMetricsSnapshot
{
    /// <summary>CPU model name, when available.</summary>
    public string? CpuName { get; init; }

    /// <summary>Overall CPU utilization over the sample window, as a percentage.</summary>
    public double? CpuPercent { get; init; }

    /// <summary>CPU package/core temperature in Celsius, when the OS exposes one.</summary>
    public double? CpuTempC { get; init; }

    /// <summary>CPU package power draw in watts, when the driver reports one.</summary>
    public double? CpuPowerW { get; init; }

    /// <summary>CPU clock speed in MHz, when the OS exposes one.</summary>
    public double? CpuClockMhz { get; init; }

    /// <summary>Every detected GPU, with its own load/temperature/VRAM reading.</summary>
    public IReadOnlyList<GpuMetric> Gpus { get; init; } = System.Array.Empty<GpuMetric>();

    /// <summary>Physical RAM in use, in bytes.</summary>
    public long? RamUsedBytes { get; init; }

    /// <summary>Total physical RAM, in bytes.</summary>
    public long? RamTotalBytes { get; init; }

    /// <summary>
    /// Measured frames per second, when a frame-rate source is available on this
    /// platform; otherwise left for the UI to fall back to GPU load.
    /// </summary>
    public double? Fps { get; init; }
}
