namespace Dallazo.Core.Models;

/// <summary>
/// Immutable description of one launch. Stored as JSON in sessions.request_json.
/// A null value in <see cref="EnvironmentOverrides"/> removes that variable.
/// </summary>
public sealed record LaunchRequest(
    string Executable,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory,
    IReadOnlyDictionary<string, string?>? EnvironmentOverrides,
    ThrottlingProfile? Throttling,
    bool AppContainerRequired,
    bool AllowInternet,
    LaunchSource Source,
    ContainerSelection? Container = null,
    IReadOnlyList<string>? PathPrepend = null);
