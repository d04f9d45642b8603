namespace Dallazo.Core.Abstractions;

/// <summary>
/// Contract for a single kind of local web server Dallazo can launch. One per
/// <see cref="Dallazo.Core.Models.WebServerKind"/>. Implementations are stateless:
/// they receive all inputs through the method arguments.
/// </summary>
public interface IServerTemplate
{
    /// <summary>
    /// Identifies which WebServerKind this template serves; one implementation per kind.
    /// </summary>
    Dallazo.Core.Models.WebServerKind Kind { get; }

    /// <summary>
    /// Human-readable label for the kind, e.g. "Apache (standalone)".
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Whether the underlying binary or container backend is reachable on the
    /// host. This is deliberately cheap (PATH probe, no spawning).
    /// </summary>
    bool IsAvailable(Dallazo.Core.Models.ToolchainSnapshot snapshot);

    /// <summary>
    /// Last-second sanity check before committing to a launch. May allocate a
    /// port (PHP built-in) or write a config file (Apache, Nginx) that the
    /// returned <see cref="Dallazo.Core.Models.LaunchPlan"/> plan points at.
    /// </summary>
    Task<Dallazo.Core.Models.ServerLaunchPreflight> PreflightAsync(
        Dallazo.Core.Models.Project project,
        Dallazo.Core.Models.ToolchainSnapshot snapshot,
        CancellationToken cancellationToken = default);
}
