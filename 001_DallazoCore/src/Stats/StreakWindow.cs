using System;
using System.Collections.Generic;

namespace Dallazo.Core.Stats;

/// <summary>
/// One local calendar day, classified for the streak strip.
/// </summary>
public sealed record StreakDay(
    DateTime LocalDate,
    bool IsActive,
    bool IsToday,
    bool IsFuture);

/// <summary>
/// The <see cref="StreakDay"/> cells shown in the streak strip.
/// </summary>
public sealed record StreakWindow(IReadOnlyList<StreakDay> Days)
{
    /// <summary>
    /// Each access builds a new window, but all share one cached array, so they compare equal.
    /// </summary>
    public static StreakWindow Empty => new(System.Array.Empty<StreakDay>());
}
