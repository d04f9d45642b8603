using System;

namespace Dallazo.Core.Stats
{
    /// <summary>
    /// Immutable per-project record snapshot powering the monetization
    /// &ldquo;your Pulse is working&rdquo; surfaces:
    ///   - Projects pane lifetime-records hover
    ///   - Score Card pre/post before/after column
    ///   - Diagnostic Report lifetime outcome section
    /// Computed on demand by OutcomeStatsService over closed sessions only
    /// (live, un-sealed sessions are excluded).
    /// </summary>
    public sealed record OutcomeStats(
        Guid ProjectId,
        double? BestPeakCpuPercent,
        long?   BestAvgMemoryBytes,
        double? ThisWeekAvgCpu,
        double? LastWeekAvgCpu,
        int     SustainedLowCpuStreak,
        int     QualifyingSessionCount)
    {
        /// <summary>
        /// Threshold used by the &ldquo;your Pulse is working&rdquo; framing.
        /// Below this avg CPU we consider the project to be in a
        /// "quiet/healthy" band for that session. Exposed so the UI can
        /// reuse the number in labels and tooltips.
        /// </summary>
        public const double LowCpuThresholdPercent = 30.0;

        /// <summary>
        /// Minimum wall-clock duration a session must last to count
        /// toward any record. Keeps short test/warm-up runs from polluting
        /// the lifetime peak.
        /// </summary>
        public static readonly TimeSpan MinimumQualifyingDuration =
            TimeSpan.FromMinutes(10);

        /// <summary>
        /// Snapshot with every record null and both counts zero, so HasAnyRecord is false. Null
        /// rather than 0 keeps "no reading" apart from a real reading of 0% CPU or 0 bytes, since
        /// HasAnyRecord checks HasValue and would count a stored 0 as a record.
        /// </summary>
        public static OutcomeStats Empty(Guid projectId) =>
            new(projectId, null, null, null, null, 0, 0);

        /// <summary>True once any meaningful record exists (at least one peak
        /// CPU or one memory reading).</summary>
        public bool HasAnyRecord =>
            BestPeakCpuPercent.HasValue || BestAvgMemoryBytes.HasValue;
    }
}
