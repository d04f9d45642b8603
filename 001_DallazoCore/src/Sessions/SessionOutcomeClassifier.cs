using Dallazo.Core.Models;

namespace Dallazo.Core.Sessions;

/// <summary>
/// Names how a stored session ended. The duration bounds are the regression scorer's
/// (<see cref="RegressionWeights.Default"/>): a failure shorter than the scoreable minimum crashed
/// early, a clean exit shorter than the short-session threshold is a short run.
/// </summary>
public static class SessionOutcomeClassifier
{
    public static SessionOutcome Classify(PersistedSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (session.WasOrphaned) return SessionOutcome.Orphaned;
        if (session.ExitedAt is not { } exitedAt) return SessionOutcome.Running;
        if (session.WasManuallyStopped) return SessionOutcome.ManualStop;

        var weights = RegressionWeights.Default;
        var seconds = (exitedAt - session.StartedAt).TotalSeconds;
        if (session.ExitCode is null or 0)
        {
            return seconds < weights.ShortSessionThresholdSeconds ? SessionOutcome.CleanShort : SessionOutcome.CleanLong;
        }

        if (seconds < weights.MinSessionDurationSeconds) return SessionOutcome.CrashedEarly;
        // A launch phase that never ended means the process died before it settled.
        return session.Aggregates?.LaunchDurationMs is { } launchMs && seconds * 1000 > launchMs
            ? SessionOutcome.CrashedLate
            : SessionOutcome.CrashedDuringLaunch;
    }
}
