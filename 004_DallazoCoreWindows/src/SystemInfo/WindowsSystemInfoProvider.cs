using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.SystemInfo;
using Dallazo.Core.Windows.Gpu;
using Microsoft.Win32;

namespace Dallazo.Core.Windows.SystemInfo;

/// <summary>
/// Windows details: release and build from the registry's CurrentVersion key ("23H2",
/// "22631.3007"), the first processor's name, vendor and rated clock from its registry key,
/// installed and used memory from <c>GlobalMemoryStatusEx</c>, and the DXGI adapters with their
/// dedicated memory.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSystemInfoProvider : SystemInfoProviderBase
{
    private const string CurrentVersion = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string Processor = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0";

    public WindowsSystemInfoProvider(ISystemClock clock) : base(clock)
    {
    }

    protected override SystemInfoSnapshot Enrich(SystemInfoSnapshot snapshot, CancellationToken cancellationToken)
    {
        var (used, total) = WindowsSystemMonitorSampler.ReadRam();
        return snapshot with
        {
            OsName = "Windows",
            OsVersion = Safe(() => Registry.GetValue(CurrentVersion, "DisplayVersion", null) as string, null),
            OsBuild = Safe(() => Registry.GetValue(CurrentVersion, "CurrentBuild", null) is string build
                ? $"{build}.{Registry.GetValue(CurrentVersion, "UBR", 0)}"
                : null, null),
            CpuModel = Safe(() => (Registry.GetValue(Processor, "ProcessorNameString", null) as string)?.Trim(), null),
            CpuVendor = Safe(() => Registry.GetValue(Processor, "VendorIdentifier", null) as string, null),
            MaxFrequencyMhz = Safe(() => Registry.GetValue(Processor, "~MHz", null) is int mhz ? mhz : (double?)null, null),
            TotalRamBytes = total,
            UsedRamBytes = used,
            // An adapter counts as discrete with at least 256 MiB of its own memory, as on the overlay.
            Gpus = Safe(() => new WindowsGpuAdapterResolver().Adapters
                .Select(a => new GpuInfo(a.Name, a.DedicatedVideoMemory, DriverVersion: null, IsDiscrete: a.DedicatedVideoMemory >= 256L << 20))
                .ToList(), new List<GpuInfo>()),
        };
    }
}
