namespace Dallazo.Core.Models;

/// <summary>Single confidence factor entry with score, weight, and localization key.</summary>
public sealed record ConfidenceFactor(
    ConfidenceFactorKind Kind,
    double Score,
    double Weight,
    string DescriptionKey,
    string? Context);
