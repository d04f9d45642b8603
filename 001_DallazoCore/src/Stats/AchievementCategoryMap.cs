namespace Dallazo.Core.Stats;

/// <summary>
/// Maps an <see cref="AchievementCode"/> onto the category the
/// Achievements gallery filters by. Streak family → <see cref="AchievementCategory.Streak"/>,
/// launch counters → <see cref="AchievementCategory.Launches"/>, runtime
/// endurance → <see cref="AchievementCategory.Runtime"/>, and the soft-signal
/// "discipline" badges (regression catches, efficiency, memory) →
/// <see cref="AchievementCategory.Discipline"/>.
/// </summary>
public static class AchievementCategoryMap
{
    /// <summary>
    /// Each code maps to exactly one gallery category. Any code not listed falls to Launches, so a
    /// newly added code shows up there until it is placed in a family.
    /// </summary>
    public static AchievementCategory For(AchievementCode code) => code switch
    {
        AchievementCode.Streak3Days
            or AchievementCode.Streak7Days
            or AchievementCode.Streak30Days
            or AchievementCode.Streak90Days
            or AchievementCode.Streak180Days
            or AchievementCode.Streak365Days => AchievementCategory.Streak,

        AchievementCode.FirstSession
            or AchievementCode.HundredSessions
            or AchievementCode.ThousandSessions
            or AchievementCode.TenProjectsMonitored => AchievementCategory.Launches,

        AchievementCode.LongRunMarathon
            or AchievementCode.RuntimeOneHour
            or AchievementCode.RuntimeTenHours
            or AchievementCode.RuntimeHundredHours
            or AchievementCode.MarathonTenHours
            or AchievementCode.MarathonDay => AchievementCategory.Runtime,

        AchievementCode.CaughtFirstRegression
            or AchievementCode.CaughtTenRegressions
            or AchievementCode.EfficientWeek
            or AchievementCode.EfficientMonth
            or AchievementCode.MemoryDisciplined => AchievementCategory.Discipline,

        _ => AchievementCategory.Launches,
    };
}
