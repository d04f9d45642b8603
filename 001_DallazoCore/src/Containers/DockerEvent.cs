namespace Dallazo.Core.Containers;

/// <summary>
/// One entry of <c>GET /events</c>. For containers <paramref name="Action"/> is e.g. "start",
/// "die" (with an <c>exitCode</c> attribute) or "stop"; <paramref name="Time"/> is Unix seconds.
/// </summary>
public sealed record DockerEvent(string? Type, string? Action, DockerEventActor? Actor, long Time);

public sealed record DockerEventActor(string? Id, IReadOnlyDictionary<string, string>? Attributes);
