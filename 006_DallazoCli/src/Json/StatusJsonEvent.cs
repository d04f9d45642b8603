/*
 * A CLI JSON event giving one project's status, with optional current and last session details.
 */
namespace Dallazo.Cli.Json;

public sealed record StatusJsonEvent(
    string ProjectId,
    string ProjectName,
    string Directory,
    string LaunchCommand,
    bool IsRunning,
    CurrentSessionData? CurrentSession,
    LastSessionData? LastSession)
    : CliJsonEvent;

/// <summary>
/// Details of the current session; the branch and latest sample are nullable and may be absent.
/// </summary>
public sealed record CurrentSessionData(
    string SessionId,
    DateTimeOffset StartedAt,
    long DurationMs,
    string? GitBranch,
    ResourceSampleData? LatestSample);
