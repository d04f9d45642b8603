using System.Collections.Generic;

namespace Dallazo.Core.Stats;

/// <summary>
/// Predecessor map for the achievement tree. "Celebrate" twins are modeled
/// as parent-child (not sibling) links so a locked parent hides its child
/// without extra configuration.
/// Codes not listed have no predecessor.
/// </summary>
public static class AchievementChain
{
    /// <summary>
    /// Each code maps to at most one parent, and the ladders step one rung at a time, e.g.
    /// Streak30Days needs Streak7Days, which needs Streak3Days. Any code missing from this switch
    /// falls through to null and is treated as a root.
    /// </summary>
    public static AchievementCode? PredecessorOf(AchievementCode code) => code switch
    {
        // Long-run streak ladder
        AchievementCode.Streak7Days   => AchievementCode.Streak3Days,
        AchievementCode.Streak30Days  => AchievementCode.Streak7Days,
        AchievementCode.Streak90Days  => AchievementCode.Streak30Days,
        AchievementCode.Streak180Days => AchievementCode.Streak90Days,
        AchievementCode.Streak365Days => AchievementCode.Streak180Days,

        // Session-count celebrate twin
        AchievementCode.HundredSessions  => AchievementCode.FirstSession,
        AchievementCode.ThousandSessions => AchievementCode.HundredSessions,

        // Runtime-milestone celebrate twins
        AchievementCode.RuntimeTenHours      => AchievementCode.RuntimeOneHour,
        AchievementCode.RuntimeHundredHours  => AchievementCode.RuntimeTenHours,
        AchievementCode.MarathonTenHours     => AchievementCode.LongRunMarathon,
        AchievementCode.MarathonDay          => AchievementCode.MarathonTenHours,

        // Regression-count celebrate twin
        AchievementCode.CaughtTenRegressions => AchievementCode.CaughtFirstRegression,

        // Consecutive-efficient celebrate twin (two aggregation windows for
        // the same streak concept)
        AchievementCode.EfficientMonth => AchievementCode.EfficientWeek,

        _ => null,
    };

    /// <summary>
    /// A child renders once its immediate parent is unlocked. Chains are
    /// single-parent.
    /// </summary>
    public static bool IsVisible(AchievementCode code, HashSet<AchievementCode> unlocked)
    {
        // Only the immediate parent is checked, so a child can show while a grandparent is still
        // locked if the unlocked set holds the parent alone. Codes with no predecessor are always
        // visible, whatever the set holds.
        var parent = PredecessorOf(code);
        return parent is null || unlocked.Contains(parent.Value);
    }
}
