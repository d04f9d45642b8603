using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;

namespace Dallazo.Core.Mac;

/// <summary>
/// macOS capabilities: memory is capped at launch by the launcher's <c>ulimit -v</c> wrapper;
/// there is no CPU cap (the throttler only lowers priority); the embedded terminal runs on a PTY.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacPlatformBackend : IPlatformBackend
{
    public string Name => "macOS";

    public bool SupportsCpuThrottling => false;

    public bool SupportsMemoryThrottling => true;

    public bool SupportsEmbeddedTerminal => true;
}
