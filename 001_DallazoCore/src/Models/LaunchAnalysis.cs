namespace Dallazo.Core.Models;

/// <summary>
/// The launch phase of a session as the segmenter saw it; times are from the session start.
/// </summary>
public sealed record LaunchAnalysis(
    double? PeakCpuPercent,
    long? PeakMemoryBytes,
    int? LaunchDurationMs,
    int? ReadyAtMs,
    int? SettleAtMs,
    LaunchDetectionMethod Method);
