using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;

namespace Dallazo.Core.Windows;

/// <summary>
/// Windows capabilities: each session's Job object caps both CPU (a hard CPU-rate cap) and memory
/// (the job's commit limit); the embedded terminal runs on a pseudo console.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPlatformBackend : IPlatformBackend
{
    public string Name => "Windows";

    public bool SupportsCpuThrottling => true;

    public bool SupportsMemoryThrottling => true;

    public bool SupportsEmbeddedTerminal => true;
}
