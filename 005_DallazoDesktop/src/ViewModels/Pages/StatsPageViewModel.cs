using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Projects;
using Dallazo.Core.Sessions;
using Dallazo.Core.Stats;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// The Stats page: streaks, sessions today and this week, total runtime (<see cref="IStatsService"/>),
/// each project's personal records, the daily streak chain and the achievement board by category.
/// Refreshed when a session starts or exits. An achievement unlocked since the last refresh plays
/// its confetti, and today's cell pops when today's first run lands.
/// </summary>
public sealed partial class StatsPageViewModel : ViewModelBase
{
    /// <summary>The streak chain shows the last week and the next two days.</summary>
    private const int StreakDaysBefore = 6;
    private const int StreakDaysAfter = 2;

    private readonly IStatsService _stats;
    private readonly ProjectManager _projects;
    private readonly ILogger<StatsPageViewModel> _logger;

    // Unlocked codes and today's activity as of the last refresh; null before the first one.
    private HashSet<AchievementCode>? _unlocked;
    private bool? _todayActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasData))]
    private bool _isEmpty;

    [ObservableProperty] private int _currentStreak;
    [ObservableProperty] private int _longestStreak;
    [ObservableProperty] private int _sessionsToday;
    [ObservableProperty] private int _sessionsThisWeek;
    [ObservableProperty] private string _totalRuntime = "—";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPersonalRecords))]
    private IReadOnlyList<ProjectRecordViewModel> _personalRecords = [];

    [ObservableProperty] private IReadOnlyList<StreakDayCellViewModel> _streakDays = [];
    [ObservableProperty] private IReadOnlyList<AchievementGroupViewModel> _achievementGroups = [];

    public StatsPageViewModel(
        IStatsService stats,
        ProjectManager projects,
        SessionManager sessions,
        ILogger<StatsPageViewModel> logger)
    {
        _stats = stats;
        _projects = projects;
        _logger = logger;

        sessions.SessionStarted += (_, _) => Dispatcher.UIThread.Post(() => _ = RefreshAsync());
        sessions.SessionExited += (_, _) => Dispatcher.UIThread.Post(() => _ = RefreshAsync());
        _ = RefreshAsync();
    }

    /// <summary>The summary and progress sections show once there is a stored run.</summary>
    public bool HasData => !IsEmpty;

    public bool HasPersonalRecords => PersonalRecords.Count > 0;

    [RelayCommand]
    public async Task RefreshAsync()
    {
        var gen = BeginLoad();
        try
        {
            var usage = await _stats.GetUsageStatsAsync();
            var window = await _stats.GetStreakWindowAsync(StreakDaysBefore, StreakDaysAfter) ?? StreakWindow.Empty;
            var board = await _stats.GetAchievementBoardAsync();
            var records = new List<ProjectRecordViewModel>();
            foreach (var project in await _projects.ListAsync())
            {
                var outcome = await _stats.GetOutcomeStatsForProjectAsync(project.Id);
                if (outcome.HasAnyRecord)
                    records.Add(new ProjectRecordViewModel(project.Name, outcome));
            }

            // Empty until the first stored run (the board's FirstSession counts every session ever).
            IsEmpty = !board.Items.Any(a => a.Code == AchievementCode.FirstSession && a.IsUnlocked);
            CurrentStreak = usage.CurrentStreak;
            LongestStreak = usage.LongestStreak;
            SessionsToday = usage.SessionsToday;
            SessionsThisWeek = usage.SessionsThisWeek;
            TotalRuntime = DashboardPageViewModel.FormatRuntime(usage.TotalRuntime);
            PersonalRecords = records;

            var todayActive = window.Days.Any(d => d.IsToday && d.IsActive);
            var popToday = _todayActive == false && todayActive;
            _todayActive = todayActive;
            StreakDays = window.Days
                .Select(d => new StreakDayCellViewModel(d, d.IsToday && popToday ? 1 : 0))
                .ToList();

            var unlocked = board.Items.Where(a => a.IsUnlocked).Select(a => a.Code).ToHashSet();
            var previous = _unlocked;
            _unlocked = unlocked;
            AchievementGroups = board.Items
                .GroupBy(a => a.Category)
                .OrderBy(g => g.Key)
                .Select(g => new AchievementGroupViewModel(g.Key, g
                    .Select(a => new AchievementCardViewModel(a, previous is not null && a.IsUnlocked && !previous.Contains(a.Code)))
                    .ToList()))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading the stats failed");
        }
        finally
        {
            EndLoad(gen);
        }
    }
}
