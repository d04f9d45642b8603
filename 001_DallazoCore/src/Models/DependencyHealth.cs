namespace Dallazo.Core.Models;

/// <summary>Health status of a single project dependency (external service or tool).</summary>
public sealed record DependencyHealth(
    ProjectDependency Dependency,
    bool IsHealthy,
    string Message,
    TimeSpan ResponseTime);
