using Avalonia;
using Avalonia.Media;
using Dallazo.Core.Stats;
using Dallazo.Desktop.Localization;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One category of the achievement board (streak, launches, runtime, discipline) with its visible
/// achievements, in the board's order.
/// </summary>
public sealed class AchievementGroupViewModel
{
    public AchievementGroupViewModel(AchievementCategory category, IReadOnlyList<AchievementCardViewModel> achievements)
    {
        Category = category;
        Title = Loc.Get("Stats_Category_" + category).ToUpperInvariant();
        Icon = category switch
        {
            AchievementCategory.Streak => "fa-solid fa-fire-flame-curved",
            AchievementCategory.Runtime => "fa-solid fa-stopwatch",
            AchievementCategory.Discipline => "fa-solid fa-shield-halved",
            _ => "fa-solid fa-rocket",
        };
        Brush = FindBrush($"Category{category}Brush");
        SoftBrush = FindBrush($"Category{category}SoftBrush");
        Achievements = achievements;
    }

    public AchievementCategory Category { get; }
    public string Title { get; }
    public string Icon { get; }
    public IBrush? Brush { get; }
    public IBrush? SoftBrush { get; }
    public IReadOnlyList<AchievementCardViewModel> Achievements { get; }

    /// <summary>The category's colour from the current theme (CategoryStreakBrush, ...).</summary>
    private static IBrush? FindBrush(string key)
        => Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value)
            ? value as IBrush
            : null;
}

/// <summary>
/// One achievement card: its title, how far along it is, and whether it unlocked since the page's
/// last refresh (the card then plays a <c>ConfettiBurst</c>).
/// </summary>
public sealed class AchievementCardViewModel
{
    public AchievementCardViewModel(Achievement achievement, bool justUnlocked)
    {
        Code = achievement.Code;
        Title = Loc.Get("Achievement_" + achievement.Code);
        IsUnlocked = achievement.IsUnlocked;
        ProgressPercent = achievement.Progress * 100;
        ProgressText = $"{achievement.Current} / {achievement.Target}";
        JustUnlocked = justUnlocked;
    }

    public AchievementCode Code { get; }
    public string Title { get; }
    public bool IsUnlocked { get; }
    public bool IsLocked => !IsUnlocked;
    public double ProgressPercent { get; }
    public string ProgressText { get; }
    public bool JustUnlocked { get; }
}
