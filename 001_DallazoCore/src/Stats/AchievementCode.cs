/*
 * Names the achievement kinds. Members have implicit integers counting up from zero in declaration
 * order, so inserting one renumbers every later member.
 */
namespace Dallazo.Core.Stats;

public enum AchievementCode
{
    FirstSession,
    Streak3Days,
    Streak7Days,
    Streak30Days,
    HundredSessions,
    ThousandSessions,
    TenProjectsMonitored,
    CaughtFirstRegression,
    CaughtTenRegressions,
    EfficientWeek,
    EfficientMonth,
    MemoryDisciplined,
    LongRunMarathon,
    RuntimeOneHour,
    RuntimeTenHours,
    RuntimeHundredHours,
    Streak90Days,
    Streak180Days,
    Streak365Days,
    MarathonTenHours,
    MarathonDay,
}
