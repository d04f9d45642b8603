using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;

namespace Dallazo.Core.Windows.Gpu;

/// <summary>
/// Reports <see cref="ProcessGpuSample.Unsupported"/>, annotated with the name of the first
/// adapter DXGI lists (the one the desktop runs on), read once through
/// <see cref="WindowsGpuAdapterResolver"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsProcessGpuMeter : IProcessGpuMeter
{
    private readonly Lazy<string?> _adapterName = new(() =>
    {
        try { return new WindowsGpuAdapterResolver().Adapters.Select(a => a.Name).FirstOrDefault(); }
        catch { return null; } // GPU enumeration is best-effort
    });

    public ProcessGpuSample Sample(Guid sessionId, IReadOnlySet<int> pids)
    {
        ProcessGpuSample unsupported = ProcessGpuSample.Unsupported;
        unsupported.AdapterName = _adapterName.Value;
        return unsupported;
    }
}
