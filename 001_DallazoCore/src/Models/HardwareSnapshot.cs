/*
 * Immutable value records hold hardware readings for GPUs, disks, RAM modules and temperature
 * sensors, compared by value as record structs. A null member means the reading is unknown. Only
 * two properties are computed from the others: total VRAM and used disk space.
 */
namespace Dallazo.Core.Models;

public readonly record struct GpuInfo(
    string Name,
    long? DedicatedVramBytes,
    string? DriverVersion,
    bool? IsDiscrete)
{
    public string? Vendor { get; init; }
    public string? VideoProcessor { get; init; }
    public string? DriverDate { get; init; }
    public string? CurrentResolution { get; init; }
    public int? RefreshRateHz { get; init; }
    public long? SharedVramBytes { get; init; }

    /// <summary>
    /// Total VRAM = dedicated + shared, falling back to whichever is known.
    /// Null only if both are unknown.
    /// </summary>
    public long? TotalVramBytes =>
        DedicatedVramBytes is { } dedicated && SharedVramBytes is { } shared
            ? dedicated + shared
            : DedicatedVramBytes ?? SharedVramBytes;
}

public readonly record struct DiskInfo(
    string Name,
    string Model,
    long TotalBytes, 
    long FreeBytes,
    bool? IsSolidState)
{
    public string? FileSystem { get; init; }
    public string? VolumeLabel { get; init; }
    public string? BusType { get; init; }
    /// <summary>
    /// Clamped at zero so inconsistent readings never go negative: TotalBytes 100 and FreeBytes 120
    /// give 0, not -20.
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - FreeBytes);
}

public readonly record struct RamModuleInfo(
    long CapacityBytes,
    string Slot)
{
    public string? Type { get; init; }
    public int? SpeedMhz { get; init; }
    public string? Manufacturer { get; init; }
    public string? PartNumber { get; init; }
    public string? FormFactor { get; init; }
}

/// <summary>
/// Holds one named reading in degrees Celsius; nothing here converts units or marks it unknown.
/// </summary>
public readonly record struct TemperatureSensor(
    string Name,
    double Celsius);
