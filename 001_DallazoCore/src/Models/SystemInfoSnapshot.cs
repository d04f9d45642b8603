namespace Dallazo.Core.Models;

/// <summary>
/// Snapshot record representing the hardware and operating system characteristics of a system.
/// </summary>
public sealed record SystemInfoSnapshot
{
    #region Operating System Information

    /// <summary>
    /// Gets the full description of the operating system.
    /// </summary>
    public string OsDescription { get; init; } = string.Empty;

    /// <summary>
    /// Gets the distribution name of the operating system (e.g., "Ubuntu", "Windows").
    /// </summary>
    public string OsName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the version number of the operating system kernel or build.
    /// </summary>
    public string? OsVersion { get; init; }

    /// <summary>
    /// Gets the specific build identifier of the operating system.
    /// </summary>
    public string? OsBuild { get; init; }

    /// <summary>
    /// Gets the instruction set architecture (e.g., "x64", "arm64").
    /// </summary>
    public string Architecture { get; init; } = string.Empty;

    /// <summary>
    /// Gets the network host name assigned to the device.
    /// </summary>
    public string HostName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the system uptime duration since the last boot.
    /// </summary>
    public TimeSpan? Uptime { get; init; }

    #endregion

    #region Processor Information

    /// <summary>
    /// Gets the brand and model identifier string of the processor.
    /// </summary>
    public string? CpuModel { get; init; }

    /// <summary>
    /// Gets the silicon manufacturer name of the processor.
    /// </summary>
    public string? CpuVendor { get; init; }

    /// <summary>
    /// Gets the number of physical processing cores.
    /// </summary>
    public int? PhysicalCores { get; init; }

    /// <summary>
    /// Gets the number of available hardware threads (logical processors).
    /// </summary>
    public int LogicalProcessors { get; init; }

    /// <summary>
    /// Gets the instantaneous clock speed of the processor in Megahertz.
    /// </summary>
    public double? CurrentFrequencyMhz { get; init; }

    /// <summary>
    /// Gets the maximum rated clock speed of the processor in Megahertz.
    /// </summary>
    public double? MaxFrequencyMhz { get; init; }

    /// <summary>
    /// Gets the physical CPU socket designation on the motherboard (e.g., "LGA 1700").
    /// </summary>
    public string? CpuSocket { get; init; }

    /// <summary>
    /// Gets the Level-2 cache allocation size of the processor in bytes.
    /// </summary>
    public long? CpuL2CacheBytes { get; init; }

    /// <summary>
    /// Gets the Level-3 shared cache allocation size of the processor in bytes.
    /// </summary>
    public long? CpuL3CacheBytes { get; init; }

    /// <summary>
    /// Gets the hardware manufacturer version revision index (stepping) of the CPU.
    /// </summary>
    public string? CpuStepping { get; init; }

    /// <summary>
    /// Gets the electrical voltage currently supplied to the processor package in Volts.
    /// </summary>
    public double? CpuVoltageVolts { get; init; }

    /// <summary>
    /// Gets the total electrical package power draw consumption of the processor in Watts.
    /// </summary>
    public double? CpuPackagePowerWatts { get; init; }

    /// <summary>
    /// Gets a value indicating whether hardware virtualization extensions (VT-x or AMD-V) are active.
    /// </summary>
    public bool? VirtualizationEnabled { get; init; }

    #endregion

    #region Memory (RAM) Information

    /// <summary>
    /// Gets the total installed random access memory storage capacity in bytes.
    /// </summary>
    public long? TotalRamBytes { get; init; }

    /// <summary>
    /// Gets the active volatile memory consumption allocation in bytes.
    /// </summary>
    public long? UsedRamBytes { get; init; }

    /// <summary>
    /// Gets the operational DDR technology categorization standard of the RAM modules (e.g., "DDR4", "DDR5", "LPDDR5").
    /// </summary>
    public string? RamType { get; init; }

    /// <summary>
    /// Gets the rated operational data bus frequency peak clock transfer rate in Megahertz.
    /// </summary>
    public int? RamSpeedMhz { get; init; }

    /// <summary>
    /// Gets the quantity of physical memory sockets populated with memory sticks.
    /// </summary>
    public int? RamSlotsUsed { get; init; }

    /// <summary>
    /// Gets the total quantity of physical memory sockets supported by the motherboard architecture.
    /// </summary>
    public int? RamSlotsTotal { get; init; }

    /// <summary>
    /// Gets individual data structures defining active memory modules seated inside the hardware architecture.
    /// </summary>
    public IReadOnlyList<RamModuleInfo> RamModules { get; init; } = Array.Empty<RamModuleInfo>();

    #endregion

    #region Peripheral Hardware Devices

    /// <summary>
    /// Gets the registered graphical processing units mapped by the operating system.
    /// </summary>
    public IReadOnlyList<GpuInfo> Gpus { get; init; } = Array.Empty<GpuInfo>();

    /// <summary>
    /// Gets the physical block storage drives enumerated during initialization.
    /// </summary>
    public IReadOnlyList<DiskInfo> Disks { get; init; } = Array.Empty<DiskInfo>();

    /// <summary>
    /// Gets the physical or virtual video display panels actively projecting to rendering spaces.
    /// </summary>
    public IReadOnlyList<DisplayInfo> Displays { get; init; } = Array.Empty<DisplayInfo>();

    /// <summary>
    /// Gets the brand organization name of the primary system motherboard chassis board.
    /// </summary>
    public string? BoardManufacturer { get; init; }

    /// <summary>
    /// Gets the silicon model part numbering string of the motherboard.
    /// </summary>
    public string? BoardModel { get; init; }

    /// <summary>
    /// Gets the System Basic Input/Output System (BIOS) or UEFI firmware revision version string.
    /// </summary>
    public string? BiosVersion { get; init; }

    /// <summary>
    /// Gets the live structural collection of thermal sensor telemetry readings across hardware boundaries.
    /// </summary>
    public IReadOnlyList<TemperatureSensor> Temperatures { get; init; } = Array.Empty<TemperatureSensor>();

    /// <summary>
    /// Gets the timestamp marking when this hardware snapshot state data was captured.
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; }

    #endregion
}
