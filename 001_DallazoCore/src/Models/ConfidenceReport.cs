namespace Dallazo.Core.Models;

/// <summary>Aggregate confidence result – overall score plus breakdown.</summary>
public sealed record ConfidenceReport(
    double OverallScore,
    IReadOnlyList<ConfidenceFactor> Factors);
