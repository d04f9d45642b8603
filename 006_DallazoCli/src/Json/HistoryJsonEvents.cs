/*
 * Immutable records describing session history, metric comparisons, verification verdicts and
 * errors; all but the check payload derive from CliJsonEvent.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dallazo.Cli;

namespace Dallazo.Cli.Json;

public sealed record HistorySessionJsonEvent(
    string SessionId,
    string ProjectId,
    DateTimeOffset StartedAt,
    DateTimeOffset? ExitedAt,
    int? ExitCode,
    string Outcome,
    bool ManuallyStopped,
    bool WasOrphaned,
    long? DurationMs,
    string? GitBranch,
    SessionAggregatesData? Aggregates) : CliJsonEvent;

/// <summary>
/// Every numeric field is nullable, so a metric row can still be built when a value is absent.
/// </summary>
public sealed record DiffMetricJsonEvent(
    string Metric,
    string? Unit,
    double? A,
    double? B,
    double? Delta,
    double? DeltaPercent,
    string? Direction) : CliJsonEvent;

public sealed record VerifyJsonEvent(
    string ProjectId,
    string ProjectName,
    string? SessionId,
    string Verdict,
    VerifyCheckData[] Checks) : CliJsonEvent;

/// <summary>
/// Not a CliJsonEvent itself; it appears only inside the Checks array of VerifyJsonEvent.
/// </summary>
public sealed record VerifyCheckData(
    string Name,
    string Status,
    string Detail,
    double? Limit,
    double? Observed);

public sealed record ErrorJsonEvent(string Message) : CliJsonEvent;
