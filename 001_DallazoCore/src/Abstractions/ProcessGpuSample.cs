namespace Dallazo.Core.Abstractions;

/// <summary>
/// GPU figures of a session's processes. A struct: callers copy <see cref="Unsupported"/> and set
/// the adapter name on their copy.
/// </summary>
public struct ProcessGpuSample
{
    public static ProcessGpuSample Unsupported => default;

    public double UtilizationPercent { get; set; }

    public long DedicatedVramBytes { get; set; }

    public long SharedVramBytes { get; set; }

    public bool Supported { get; set; }

    public bool VramSupported { get; set; }

    public string? AdapterName { get; set; }
}
