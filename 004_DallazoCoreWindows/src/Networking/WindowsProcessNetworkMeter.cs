using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;

namespace Dallazo.Core.Windows.Networking;

/// <summary>
/// Windows counts network bytes per process only in an elevated kernel trace session or in
/// per-connection statistics that an administrator must switch on, so the meter reports
/// <see cref="ProcessNetworkTotals.Unsupported"/>, and the sampler falls back to the NIC totals.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsProcessNetworkMeter : IProcessNetworkMeter
{
    public ProcessNetworkTotals Sample(Guid sessionId, IReadOnlySet<int> pids) => ProcessNetworkTotals.Unsupported;
}
