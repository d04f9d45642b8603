namespace Dallazo.Core.Models;

public sealed record ProjectBaselineSummary(ProjectBaseline Baseline, ProjectHealth? Health);
