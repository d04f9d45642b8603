namespace Dallazo.Core.Models;

/// <summary>The Selector's structured account of one observed Session: whether it's eligible for Priors, its rank score, and the intermediate values that produced it. Plain data.</summary>
public sealed record PriorSelectionDecision(
    Guid SessionId,
    DateTimeOffset StartedAt,
    PriorEligibility Eligibility,
    double RankScore,
    double SteadyStateSeconds,
    double AgeDays,
    double QualityWeight,
    QualityBand Band = QualityBand.Smoke);
