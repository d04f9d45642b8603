/*
 * Immutable summary of recorded launches: median, fastest and slowest durations, optional medians
 * for readiness, steady state and launch peaks, a trend with its delta, the latest launch,
 * durations in time order and counts per detection method, with Empty as the shared no-data value.
 */
using System;
using System.Collections.Generic;

namespace Dallazo.Core.Models;

public sealed record LaunchStats(
    bool HasData,
    int LaunchCount,
    double MedianDurationMs,
    double FastestDurationMs,
    double SlowestDurationMs,
    double? MedianTimeToReadyMs,
    double? MedianTimeToSteadyStateMs,
    double? MedianLaunchPeakCpuPercent,
    double? MedianLaunchPeakMemoryBytes,
    LaunchTrend Trend,
    double? TrendDeltaPercent,
    double? LatestDurationMs,
    LaunchDetectionMethod LatestMethod,
    DateTimeOffset? LatestAt,
    IReadOnlyList<double> DurationsChronological,
    IReadOnlyList<LaunchMethodCount> MethodBreakdown,
    int LegacyExcludedCount = 0)
{
    /// <summary>
    /// Zero numbers, null optional metrics, Insufficient trend, Unknown method and empty arrays
    /// instead of null lists, so callers can read the lists without null checks.
    /// </summary>
    public static readonly LaunchStats Empty = new(
        HasData: false,
        LaunchCount: 0,
        MedianDurationMs: 0,
        FastestDurationMs: 0,
        SlowestDurationMs: 0,
        MedianTimeToReadyMs: null,
        MedianTimeToSteadyStateMs: null,
        MedianLaunchPeakCpuPercent: null,
        MedianLaunchPeakMemoryBytes: null,
        Trend: LaunchTrend.Insufficient,
        TrendDeltaPercent: null,
        LatestDurationMs: null,
        LatestMethod: LaunchDetectionMethod.Unknown,
        LatestAt: null,
        DurationsChronological: Array.Empty<double>(),
        MethodBreakdown: Array.Empty<LaunchMethodCount>(),
        LegacyExcludedCount: 0);
}
