using Dallazo.Core.Models;

namespace Dallazo.Core.Sessions;

/// <summary>
/// A session's metadata as we show it in the UI. It carries enough state to still
/// be displayed after the OS process handle is gone.
/// </summary>
public sealed record PersistedSession(
    Guid Id,
    string? DisplayName,
    LaunchRequest Request,
    DateTimeOffset StartedAt,
    DateTimeOffset? ExitedAt,
    int? ExitCode,
    ThrottlingProfile AppliedProfile,
    Guid? ProjectId = null,
    SessionAggregateStats? Aggregates = null,
    // True if the user clicked Stop on this session, so the UI can label it
    // differently from a session that exited on its own.
    bool WasManuallyStopped = false,
    // True if the session was still in a live state when the runtime restarted, i.e.
    // it's being shown from persisted state only.
    bool WasOrphaned = false,
    // Project's git branch at the moment this session was launched, or null if the
    // project isn't a git repo / no project.
    string? GitBranch = null,
    // SHA of the project's HEAD commit at launch; null off a git project.
    string? GitCommit = null,
    // Subject line of GitCommit; null if the commit hasn't been resolved.
    string? GitCommitSubject = null,
    // True if the user has asked that this session's failures not count against its
    // project's health, independent of ExitCode being non-zero.
    bool ExcludedFromHealth = false
);

/// <summary>
/// A peak-trigger rule that just fired. <see cref="Value"/> is the measurement that
/// crossed; <see cref="Threshold"/> the configured rule it beat; <see cref="HeldSamples"/>
/// how many consecutive samples were held above that threshold.
/// </summary>
public sealed record PeakFiring(
    PeakTriggerMetric Metric,
    double Value,
    double Threshold,
    int HeldSamples
);
