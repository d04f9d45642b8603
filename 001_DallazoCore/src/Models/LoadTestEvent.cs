/*
 * Immutable record of one load-test run: its timing, cancellation flag, request and failure
 * counts, error rate, and optional throughput and p95 latency.
 */
using System;

namespace Dallazo.Core.Models;

public sealed record LoadTestEvent(
    Guid Id,
    Guid ProjectId,
    string WorkspaceName,
    string ScenarioName,
    int VirtualUsers,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    bool WasCancelled,
    int TotalRequests,
    int FailedRequests,
    double ErrorRate,
    double? RequestsPerSecond,
    double? LatencyP95Ms,
    DateTimeOffset IngestedAt);
