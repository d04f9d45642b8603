using System.Globalization;
using Dallazo.Core.Stats;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One cell of the daily streak chain (StreakChainView): a past day with or without a run, today,
/// or a day still to come.
/// </summary>
public sealed class StreakDayCellViewModel
{
    public StreakDayCellViewModel(StreakDay day, int playAnimation = 0)
    {
        IsToday = day.IsToday;
        IsFuture = day.IsFuture;
        IsPastActive = !day.IsToday && !day.IsFuture && day.IsActive;
        IsPastMissed = !day.IsToday && !day.IsFuture && !day.IsActive;
        DayLabel = day.LocalDate.ToString("ddd", CultureInfo.CurrentCulture).ToUpperInvariant();
        DayNumber = day.LocalDate.Day.ToString(CultureInfo.CurrentCulture);
        PlayAnimation = playAnimation;
    }

    public bool IsToday { get; }
    public bool IsPastActive { get; }
    public bool IsPastMissed { get; }
    public bool IsFuture { get; }
    public string DayLabel { get; }
    public string DayNumber { get; }

    /// <summary>Bound to <c>StreakChainView.PlayAnimation</c>: 1 pops today's cell as it shows.</summary>
    public int PlayAnimation { get; }
}
