namespace Dallazo.Core.Models;

/// <summary>
/// Immutable result of a single toolchain probe.
/// </summary>
public sealed record ToolchainSnapshot(
    PhpInstall? Php,
    ApacheInstall? Apache,
    NginxInstall? Nginx,
    DatabaseStatus Database,
    IReadOnlyList<DetectedTool> Tools,
    DateTimeOffset ProbedAt)
{
    /// <summary>Convenience for the initial empty state before the first scan.</summary>
    public static ToolchainSnapshot Empty(DateTimeOffset probedAt) => new(
        Php: null,
        Apache: null,
        Nginx: null,
        Database: DatabaseStatus.NotDetected,
        Tools: [],
        ProbedAt: probedAt);

    /// <summary>True when a PHP install was detected.</summary>
    public bool HasPhp => Php is not null;

    /// <summary>True when at least one supported web server (Apache or Nginx) was detected.</summary>
    public bool HasWebServer => Apache is not null || Nginx is not null;
}

/// <summary>PHP CLI installation information captured by the probe.</summary>
public sealed record PhpInstall(
    string Executable,
    string? Version,
    ToolSource Source);

/// <summary>Apache HTTP Server installation information captured by the probe.</summary>
public sealed record ApacheInstall(
    string Executable,
    string? ServerRoot,
    string? Version,
    ToolSource Source);
