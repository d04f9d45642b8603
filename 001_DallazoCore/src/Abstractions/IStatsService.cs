/*
 * Computes usage stats, per-project outcome stats and an achievement board; the streak window
 * takes a number of days before and after, and its result is nullable.
 */
using Dallazo.Core.Stats;

namespace Dallazo.Core.Abstractions;

public interface IStatsService
{
    Task<UsageStats> GetUsageStatsAsync(CancellationToken cancellationToken = default);

    Task<OutcomeStats> GetOutcomeStatsForProjectAsync(Guid projectId, CancellationToken cancellationToken = default);

    Task<AchievementBoard> GetAchievementBoardAsync(CancellationToken cancellationToken = default);

    Task<StreakWindow?> GetStreakWindowAsync(int daysBefore, int daysAfter, CancellationToken cancellationToken = default);
}
