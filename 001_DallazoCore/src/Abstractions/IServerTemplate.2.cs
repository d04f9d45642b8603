/*
 * Each server template is keyed by a WebServerKind, checks availability against a toolchain
 * snapshot and preflights a project. The registry lists all templates, resolves one by kind and
 * reports whether a kind is registered.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IServerTemplate
{
    WebServerKind Kind { get; }

    string DisplayName { get; }

    bool IsAvailable(ToolchainSnapshot snapshot);

    Task<ServerLaunchPreflight> PreflightAsync(
        Project project,
        ToolchainSnapshot snapshot,
        CancellationToken cancellationToken = default);
}

public interface IServerTemplateRegistry
{
    IReadOnlyList<IServerTemplate> All { get; }

    IServerTemplate Resolve(WebServerKind kind);

    bool IsRegistered(WebServerKind kind);
}
