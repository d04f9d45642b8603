/*
 * Resolves the default shell or a specific shell kind, checks whether a kind is available, and
 * holds a nullable Git Bash override.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IShellResolver
{
    ShellInfo ResolveDefault();

    ShellInfo Resolve(ShellKind kind);

    bool IsAvailable(ShellKind kind);

    string? GitBashOverride { get; set; }
}
