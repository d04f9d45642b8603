/*
 * A CLI JSON event describing one project and its session identifier.
 */
namespace Dallazo.Cli.Json;

public sealed record ProjectJsonEvent(
    string Id,
    string Name,
    string Directory,
    string LaunchCommand,
    bool IsRunning,
    string SessionId)
    : CliJsonEvent;
