namespace Dallazo.Core.Models;

/// <summary>An individually detected technology with its extracted version.</summary>
public sealed record DetectedTechnology(
    TechnologyKind Kind,
    string DisplayName,
    string Version,
    string? Framework = null,
    int? DependencyCount = null,
    FrameworkCategory Category = FrameworkCategory.Unknown);
