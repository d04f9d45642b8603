namespace Dallazo.Core.Models;

/// <summary>
/// The runtime install a project is pinned to. Stored with the project.
/// </summary>
public sealed record RuntimeSelection(
    RuntimeKind Kind,
    string ExecutablePath,
    string? Version)
{
    /// <summary>False when the pinned executable no longer exists.</summary>
    public bool IsResolvable() => File.Exists(ExecutablePath);
}
