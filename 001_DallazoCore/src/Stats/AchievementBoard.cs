namespace Dallazo.Core.Stats;

/// <summary>
/// The full set of achievements for a user — unlocked and locked alike.
/// </summary>
public sealed record AchievementBoard(IReadOnlyList<Achievement> Items)
{
    /// <summary>
    /// Each access builds a new board, all sharing one cached empty array.
    /// </summary>
    public static AchievementBoard Empty => new(Array.Empty<Achievement>());
}
