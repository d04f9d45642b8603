namespace Dallazo.Core.Models;

/// <summary>
/// A selectable Throttling Profile. "Unlimited" carries
/// null for every value, so nothing is applied.
/// </summary>
public sealed record ThrottlingProfile(string Name, long? MemoryBytes, int? CpuCores = null)
{
    /// <summary>Default, unrestricted profile.</summary>
    public static readonly ThrottlingProfile Unlimited = new("Unlimited", null, null);

    /// <summary>Constrained profile: one core, 512 MB of memory.</summary>
    public static readonly ThrottlingProfile Low = new(
        "Low (1 core / 512 MB)", MemoryBytes: 512L * 1024 * 1024, CpuCores: 1);

    /// <summary>Balanced profile: two cores, 1 GB of memory.</summary>
    public static readonly ThrottlingProfile Medium = new(
        "Medium (2 cores / 1 GB)", MemoryBytes: 1024L * 1024 * 1024, CpuCores: 2);

    /// <summary>Generous profile: four cores, 2 GB of memory.</summary>
    public static readonly ThrottlingProfile High = new(
        "High (4 cores / 2 GB)", MemoryBytes: 2048L * 1024 * 1024, CpuCores: 4);

    /// <summary>
    /// The fixed selectable set.
    /// </summary>
    public static IReadOnlyList<ThrottlingProfile> Defaults { get; } =
        [Unlimited, Low, Medium, High];
}
