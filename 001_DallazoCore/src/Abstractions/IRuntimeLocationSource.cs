using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

/// <summary>
/// The platform's knowledge of where language runtimes live: executable names to look up on
/// PATH, and well-known install locations (which need not exist).
/// </summary>
public interface IRuntimeLocationSource
{
    /// <summary>How the platform compares file paths (case-sensitive or not).</summary>
    StringComparer PathComparer { get; }

    IReadOnlyList<string> ExecutableNames(RuntimeKind kind);

    IEnumerable<RuntimeCandidate> WellKnownCandidates(RuntimeKind kind);
}
