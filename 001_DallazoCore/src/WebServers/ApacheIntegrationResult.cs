namespace Dallazo.Core.WebServers;

/// <summary>
/// What Apache standalone needs to load PHP on Unix: the absolute path of libphp.so, Apache's
/// modules directory and the MPM module to load. A path is null when it was not found.
/// </summary>
public sealed record ApacheIntegrationResult(
    string? ModPhpPath,
    string? ModulesDirectory,
    string MpmModuleName)
{
    /// <summary>True when both libphp.so and the modules directory were found.</summary>
    public bool IsResolved => ModPhpPath is not null && ModulesDirectory is not null;
}
