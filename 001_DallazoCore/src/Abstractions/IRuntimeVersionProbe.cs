using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

/// <summary>
/// Finds the installs of a language runtime and reads their versions.
/// </summary>
public interface IRuntimeVersionProbe
{
    /// <summary>Every install found on PATH or in a well-known location that reports a version.</summary>
    Task<IReadOnlyList<RuntimeInstall>> DiscoverAsync(RuntimeKind kind, CancellationToken cancellationToken = default);

    /// <summary>The install at <paramref name="executablePath"/>, or null when it does not run as that runtime.</summary>
    Task<RuntimeInstall?> ProbeExecutableAsync(RuntimeKind kind, string executablePath, CancellationToken cancellationToken = default);
}
