/*
 * Four achievement categories; Streak is zero and so the default.
 */
namespace Dallazo.Core.Stats;

public enum AchievementCategory
{
    Streak,
    Launches,
    Runtime,
    Discipline,
}
