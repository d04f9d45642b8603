/*
 * A CLI JSON event for a session's end; the exit code is nullable and may be absent.
 */
namespace Dallazo.Cli.Json;

public sealed record SessionExitedJsonEvent(int? ExitCode, bool ManuallyStopped, long DurationMs)
    : CliJsonEvent;
