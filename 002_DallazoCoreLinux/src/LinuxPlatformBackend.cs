using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Linux.Throttling;

namespace Dallazo.Core.Linux;

/// <summary>
/// Linux capabilities: CPU and memory caps need a usable cgroup v2 hierarchy (probed once with a
/// throwaway leaf); the embedded terminal runs on a PTY, which every Linux host has.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxPlatformBackend : IPlatformBackend
{
    private readonly Lazy<bool> _cgroupsUsable = new(ProbeCgroups);

    public string Name => "Linux";

    public bool SupportsCpuThrottling => _cgroupsUsable.Value;

    public bool SupportsMemoryThrottling => _cgroupsUsable.Value;

    public bool SupportsEmbeddedTerminal => true;

    private static bool ProbeCgroups()
    {
        using var probe = CgroupHandle.TryCreate(Guid.NewGuid());
        return probe is not null;
    }
}
