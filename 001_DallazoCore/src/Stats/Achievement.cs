namespace Dallazo.Core.Stats;

/// <summary>
/// One user-facing achievement, fully resolved against the user's stats.
/// </summary>
public sealed record Achievement(
    AchievementCode Code,
    bool IsUnlocked,
    double Progress,        // 0.0 – 1.0
    long Current,
    long Target,
    DateTimeOffset? UnlockedAt = null)
{
    /// <summary>
    /// The category this achievement belongs to. Derived from the code through
    /// <see cref="AchievementCategoryMap"/> rather than stored on the record.
    /// </summary>
    public AchievementCategory Category => AchievementCategoryMap.For(Code);
}
