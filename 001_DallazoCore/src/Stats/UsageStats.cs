/*
 * Immutable record of streak, session, runtime and project counts; Empty is one shared instance
 * with every count zero and zero runtime.
 */
namespace Dallazo.Core.Stats;

public sealed record UsageStats(
    int CurrentStreak,
    int LongestStreak,
    int SessionsToday,
    int SessionsThisWeek,
    int SessionsThisMonth,
    TimeSpan TotalRuntime,
    int ActiveDaysThisMonth,
    int DistinctProjects)
{
    public static UsageStats Empty { get; } = new(0, 0, 0, 0, 0, TimeSpan.Zero, 0, 0);
}
