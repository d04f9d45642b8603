using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Stats;

public sealed class StatsService : IStatsService
{
    private const int ProjectHistoryLookbackCount = 500;

    private static readonly TimeSpan StreakLookbackWindow = TimeSpan.FromDays(400);

    private readonly ISessionStore _sessions;
    private readonly IPeakSnapshotStore _peaks;
    private readonly ISystemClock _clock;

    public StatsService(ISessionStore sessions, IPeakSnapshotStore peaks, ISystemClock clock)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _peaks = peaks ?? throw new ArgumentNullException(nameof(peaks));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public async Task<UsageStats> GetUsageStatsAsync(CancellationToken cancellationToken = default)
    {
        // Only sessions within the streak lookback window are loaded, so a long history
        // is not pulled into memory on every refresh.
        var now = _clock.UtcNow;
        // The local calendar day is the unit for every streak and day count, so a session just
        // after local midnight belongs to the new day even though its UTC date is the previous
        // one.
        var todayLocal = now.ToLocalTime().Date;
        // The window starts at local midnight today minus 400 days, so it always begins on a whole
        // local day. Sessions older than that never reach the streak math, so streaks here cannot
        // see more than about 400 days back.
        var windowStart = new DateTimeOffset(todayLocal, now.ToLocalTime().Offset) - StreakLookbackWindow;

        // The end bound is one day past now, which keeps sessions stamped slightly ahead of the
        // clock.
        var sessions = await _sessions
            .LoadForRangeAsync(windowStart, now.AddDays(1), cancellationToken)
            .ConfigureAwait(false);

        // With no sessions in the window, the result is the shared empty value instead of zeros
        // computed below.
        if (sessions.Count == 0)
        {
            return UsageStats.Empty;
        }

        // Distinct local-day set of session start times — the basis for streaks.
        var activeDays = new HashSet<DateTime>();
        foreach (var session in sessions)
        {
            activeDays.Add(session.StartedAt.ToLocalTime().Date);
        }

        // The current streak is measured back from today, while the longest streak is the best run
        // anywhere inside the loaded window.
        var currentStreak = ComputeCurrentStreak(activeDays, todayLocal);
        var longestStreak = ComputeLongestStreak(activeDays);

        // The "week" is the last seven local days including today, and the "month" is the last
        // thirty. For example, if today is the 30th, the week starts on the 24th and the month
        // starts on the 1st.
        var startOfWeek = todayLocal.AddDays(-6);
        var startOfMonth = todayLocal.AddDays(-29);

        var todayCount = 0;
        var weekCount = 0;
        var monthCount = 0;
        var runtime = TimeSpan.Zero;
        var distinctProjectIds = new HashSet<Guid>();
        var distinctMonthDays = new HashSet<DateTime>();

        foreach (var session in sessions)
        {
            var startLocal = session.StartedAt.ToLocalTime().Date;

            if (startLocal == todayLocal)
            {
                todayCount++;
            }

            if (startLocal >= startOfWeek)
            {
                weekCount++;
            }

            if (startLocal >= startOfMonth)
            {
                monthCount++;
                distinctMonthDays.Add(startLocal);
            }

            if (session.ProjectId is { } projectId)
            {
                distinctProjectIds.Add(projectId);
            }

            // Only sessions that have exited and have a positive duration add runtime. Open
            // sessions and sessions whose exit is not after their start add nothing.
            if (session.ExitedAt is { } exitedAt && exitedAt > session.StartedAt)
            {
                runtime += exitedAt - session.StartedAt;
            }
        }

        return new UsageStats(
            currentStreak,
            longestStreak,
            todayCount,
            weekCount,
            monthCount,
            runtime,
            distinctMonthDays.Count,
            distinctProjectIds.Count);
    }

    /// <summary>
    /// This returns the number of consecutive active days ending today. If today has no session
    /// yet, it ends yesterday instead. For example, with active days on the 8th, 9th and 10th,
    /// today the 11th and nothing on the 11th, the result is 3.
    /// </summary>
    internal static int ComputeCurrentStreak(HashSet<DateTime> activeDays, DateTime today)
    {
        if (activeDays.Count == 0)
        {
            return 0;
        }

        // Allow yesterday to count if today has no session yet — otherwise the streak
        // resets at midnight before the user has had a chance to extend it.
        var anchor = today;
        if (!activeDays.Contains(anchor))
        {
            anchor = anchor.AddDays(-1);
            if (!activeDays.Contains(anchor))
            {
                return 0;
            }
        }

        var streak = 0;
        var cursor = anchor;
        // The walk back ends at the first missing day. The set lookup keeps each step
        // constant-time.
        while (activeDays.Contains(cursor))
        {
            streak++;
            cursor = cursor.AddDays(-1);
        }

        return streak;
    }

    /// <summary>
    /// Sorting the distinct days lets a single pass find runs. For example, the days 1, 2, 3, 5 and
    /// 6 give a longest run of 3. A single active day gives 1.
    /// </summary>
    internal static int ComputeLongestStreak(HashSet<DateTime> activeDays)
    {
        if (activeDays.Count == 0)
        {
            return 0;
        }

        var ordered = activeDays.OrderBy(d => d).ToArray();
        var longest = 1;
        var current = 1;
        for (var i = 1; i < ordered.Length; i++)
        {
            // The set holds each day at most once, so the only neighbour cases are "next day" or
            // "gap". Any gap resets the run.
            if (ordered[i] == ordered[i - 1].AddDays(1))
            {
                current++;
                if (current > longest)
                {
                    longest = current;
                }
            }
            else
            {
                current = 1;
            }
        }

        return longest;
    }

    public async Task<StreakWindow> GetStreakWindowAsync(
        int daysBefore,
        int daysAfter,
        CancellationToken cancellationToken = default)
    {
        // Negative counts are treated as zero, so the strip always holds at least today.
        if (daysBefore < 0) daysBefore = 0;
        if (daysAfter < 0) daysAfter = 0;

        var now = _clock.UtcNow;
        var todayLocal = now.ToLocalTime().Date;
        // Loading starts one day before the first shown day. Only days from -daysBefore through
        // today are ever marked active, however.
        var rangeStart = new DateTimeOffset(
            todayLocal.AddDays(-daysBefore - 1), // one extra day of lookback
            now.ToLocalTime().Offset);
        // The clock is read again here, so this bound can differ slightly from the `now` used
        // above.
        var rangeEnd = _clock.UtcNow.AddDays(1);

        var sessions = await _sessions
            .LoadForRangeAsync(rangeStart, rangeEnd, cancellationToken)
            .ConfigureAwait(false);

        // Distinct local-day set seen in the lookback range — drives the per-day "active" flag.
        var activeDays = new HashSet<DateTime>();
        foreach (var session in sessions)
        {
            activeDays.Add(session.StartedAt.ToLocalTime().Date);
        }

        // Build a chronological strip ending `daysAfter` days in the future. `IsActive`
        // is only computed for past days and today; future days are never active.
        var days = new List<StreakDay>(daysBefore + daysAfter + 1);
        for (var offset = -daysBefore; offset <= daysAfter; offset++)
        {
            var day = todayLocal.AddDays(offset);
            var isToday = offset == 0;
            var isFuture = offset > 0;
            // Future days stay inactive even when sessions are stamped ahead of the clock.
            var isActive = !isFuture && activeDays.Contains(day);
            days.Add(new StreakDay(day, isActive, isToday, isFuture));
        }

        return new StreakWindow(days);
    }

    // Outcome stats walk the most recent sessions of a project (up to
    // ProjectHistoryLookbackCount) and reduce their aggregates. Records only count
    // sessions that lasted at least OutcomeStats.MinimumQualifyingDuration.

    public async Task<OutcomeStats> GetOutcomeStatsForProjectAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        // This loads at most 500 sessions for the project. Every statistic below covers only those
        // sessions.
        var recentSessions = await _sessions
            .LoadForProjectAsync(projectId, ProjectHistoryLookbackCount, cancellationToken)
            .ConfigureAwait(false);

        if (recentSessions.Count == 0)
        {
            return OutcomeStats.Empty(projectId);
        }

        // Best records (running min over session aggregates).
        // Sessions shorter than MinimumQualifyingDuration are excluded from these records.
        double? bestCpu = null;
        long? bestMemory = null;
        var totalQualifying = 0;

        foreach (var session in recentSessions)
        {
            if (session.Aggregates is not { } a)
            {
                continue;
            }

            // Sessions with no aggregates or too short a duration count toward neither the records
            // nor TotalQualifyingSessions.
            if (!QualifiesForRecords(session))
            {
                continue;
            }

            totalQualifying++;

            // Lower CPU and memory count as better, so each record is a running minimum. A value
            // missing from one session does not reset the record.
            if (a.PeakCpuPercent is { } peakCpu && (bestCpu is null || peakCpu < bestCpu))
            {
                bestCpu = peakCpu;
            }

            if (a.AvgMemoryBytes is { } avgMem && (bestMemory is null || avgMem < bestMemory))
            {
                bestMemory = avgMem;
            }
        }

        // Trend: this week vs last week, using session averages.
        // Bucket boundaries: "this week" = last 7 calendar days including today; "last
        // week" = the 7 calendar days immediately preceding that. Each week's average
        // stays null when that week has no session with data.
        var now = _clock.UtcNow;
        var todayLocal = now.ToLocalTime().Date;
        var startOfThisWeek = todayLocal.AddDays(-6);
        var startOfLastWeek = todayLocal.AddDays(-13);
        // endOfLastWeek is the same day as startOfThisWeek and is used as an exclusive bound, so
        // the two buckets never overlap. For example, if today is the 20th, this week covers the
        // 14th to the 20th and last week covers the 7th to the 13th.
        var endOfLastWeek = todayLocal.AddDays(-6);

        double? thisWeekAvgCpu = null;
        var thisWeekCpuSum = 0.0;
        var thisWeekCpuCount = 0;
        double? lastWeekAvgCpu = null;
        var lastWeekCpuSum = 0.0;
        var lastWeekCpuCount = 0;

        foreach (var session in recentSessions)
        {
            // Sessions without an average CPU value are left out of both the sum and the count, so
            // they do not pull either average toward zero.
            if (session.Aggregates is not { AvgCpuPercent: { } avgCpu })
            {
                continue;
            }

            var localDay = session.StartedAt.ToLocalTime().Date;
            // The trend ignores the minimum-duration filter used for the records.
            if (localDay >= startOfThisWeek)
            {
                thisWeekCpuSum += avgCpu;
                thisWeekCpuCount++;
            }
            else if (localDay >= startOfLastWeek && localDay < endOfLastWeek)
            {
                lastWeekCpuSum += avgCpu;
                lastWeekCpuCount++;
            }
        }

        if (thisWeekCpuCount > 0)
        {
            thisWeekAvgCpu = thisWeekCpuSum / thisWeekCpuCount;
        }
        if (lastWeekCpuCount > 0)
        {
            lastWeekAvgCpu = lastWeekCpuSum / lastWeekCpuCount;
        }

        // "All clear" streak: how many consecutive recent sessions are below 30% CPU?
        // This streak is not filtered by MinimumQualifyingDuration.
        int silentStreakRuns = 0;
        // The count starts at the first session in the list as the store returns it. It stops at
        // the first session that has no CPU data or reaches 30%.
        foreach (var session in recentSessions)
        {
            if (session.Aggregates is not { AvgCpuPercent: { } avgCpu })
            {
                break; // no data point — streak ends here
            }

            if (avgCpu >= OutcomeStats.LowCpuThresholdPercent)
            {
                break;
            }

            silentStreakRuns++;
        }

        return new OutcomeStats(
            ProjectId: projectId,
            BestPeakCpuPercent: bestCpu,
            BestAvgMemoryBytes: bestMemory,
            ThisWeekAvgCpu: thisWeekAvgCpu,
            LastWeekAvgCpu: lastWeekAvgCpu,
            SustainedLowCpuStreak: silentStreakRuns,
            QualifyingSessionCount: totalQualifying);
    }

    /// <summary>
    /// A session that has not exited never qualifies, however long it has run.
    /// </summary>
    private static bool QualifiesForRecords(PersistedSession s)
    {
        if (s.ExitedAt is not { } exitedAt)
        {
            return false;
        }

        return exitedAt - s.StartedAt >= OutcomeStats.MinimumQualifyingDuration;
    }

    // Achievements:
    //
    //   1. Pull every PersistedSession row (no date filter — lifetime totals).
    //   2. Group sessions by ProjectId in a single pass.
    //   3. Pull the peak-snapshot count from the existing store.
    //   4. Compute each code's progress and hide codes whose dependencies are still locked.

    public async Task<AchievementBoard> GetAchievementBoardAsync(CancellationToken cancellationToken = default)
    {
        // This loads every session with no date bound, so the cost grows with the whole history.
        var allSessions = await _sessions.LoadAllAsync(cancellationToken).ConfigureAwait(false);
        var totalPeaks = await _peaks.CountAllAsync(cancellationToken).ConfigureAwait(false);

        var totalSessions = allSessions.Count;
        var distinctProjects = new HashSet<Guid>();
        long longestSessionSeconds = 0;
        long totalRuntimeSeconds = 0;
        var perProjectHistory = new Dictionary<Guid, List<Dallazo.Core.Sessions.PersistedSession>>();
        var now = _clock.UtcNow;
        var todayLocal = now.ToLocalTime().Date;
        var activeDays = new HashSet<DateTime>();

        foreach (var session in allSessions)
        {
            // Sessions with no project still count toward sessions, runtime and streaks. They are
            // never grouped into a per-project history.
            if (session.ProjectId is { } pid)
            {
                distinctProjects.Add(pid);
                if (!perProjectHistory.TryGetValue(pid, out var history))
                {
                    history = new List<Dallazo.Core.Sessions.PersistedSession>();
                    perProjectHistory[pid] = history;
                }

                history.Add(session);
            }

            // Streak math wants every session start day.
            activeDays.Add(session.StartedAt.ToLocalTime().Date);

            if (session.ExitedAt is { } exitedAt && exitedAt > session.StartedAt)
            {
                var delta = exitedAt - session.StartedAt;
                // Each session's duration is truncated to whole seconds before summing.
                var deltaS = (long)delta.TotalSeconds;
                totalRuntimeSeconds += deltaS;
                if (deltaS > longestSessionSeconds)
                {
                    longestSessionSeconds = deltaS;
                }
            }
        }

        var longestStreak = ComputeLongestStreak(activeDays);

        // Days since the earliest active day.
        var firstActiveDay = activeDays.Count > 0
            ? (DateTime?)activeDays.Min()
            : null;
        // Whole days from the earliest active day to today. A value of 6 means the history spans at
        // least seven calendar days.
        var daysSinceFirstActiveDay = firstActiveDay.HasValue
            ? (todayLocal - firstActiveDay.Value).Days
            : 0;

        // Efficient week: some project whose runs in the last seven days all stayed below 30% CPU.
        var efficientWeek = daysSinceFirstActiveDay >= 6
            && ScanEfficientWindow(perProjectHistory, todayLocal, daysBack: 6);

        // Efficient month: same shape, thirty-day window.
        var efficientMonth = daysSinceFirstActiveDay >= 29
            && ScanEfficientWindow(perProjectHistory, todayLocal, daysBack: 29);

        // Memory discipline: five consecutive runs of a project below the memory threshold.
        var memoryDisciplined = ScanMemoryDisciplined(perProjectHistory);

        // Integer division rounds down. For example, 5399 seconds gives 1 hour, so a runtime
        // achievement unlocks only after a full hour.
        var totalRuntimeHours = totalRuntimeSeconds / 3600;
        var longestSessionHours = longestSessionSeconds / 3600;

        var achievements = new List<Achievement>
        {
            // Streaks (longest run of consecutive active days).
            Make(AchievementCode.Streak3Days, longestStreak >= 3, longestStreak, 3),
            Make(AchievementCode.Streak7Days, longestStreak >= 7, longestStreak, 7),
            Make(AchievementCode.Streak30Days, longestStreak >= 30, longestStreak, 30),
            Make(AchievementCode.Streak90Days, longestStreak >= 90, longestStreak, 90),
            Make(AchievementCode.Streak180Days, longestStreak >= 180, longestStreak, 180),
            Make(AchievementCode.Streak365Days, longestStreak >= 365, longestStreak, 365),

            // Lifetime-volume achievements.
            Make(AchievementCode.FirstSession, totalSessions >= 1, totalSessions, 1),
            Make(AchievementCode.HundredSessions, totalSessions >= 100, totalSessions, 100),
            Make(AchievementCode.ThousandSessions, totalSessions >= 1000, totalSessions, 1000),
            Make(AchievementCode.TenProjectsMonitored, distinctProjects.Count >= 10, distinctProjects.Count, 10),

            // Runtime achievements.
            Make(AchievementCode.RuntimeOneHour, totalRuntimeHours >= 1, totalRuntimeHours, 1),
            Make(AchievementCode.RuntimeTenHours, totalRuntimeHours >= 10, totalRuntimeHours, 10),
            Make(AchievementCode.RuntimeHundredHours, totalRuntimeHours >= 100, totalRuntimeHours, 100),
            Make(AchievementCode.LongRunMarathon, longestSessionHours >= 4, longestSessionHours, 4),
            Make(AchievementCode.MarathonTenHours, longestSessionHours >= 10, longestSessionHours, 10),
            Make(AchievementCode.MarathonDay, longestSessionHours >= 24, longestSessionHours, 24),

            // Detection achievements (peak snapshot count).
            Make(AchievementCode.CaughtFirstRegression, totalPeaks >= 1, totalPeaks, 1),
            Make(AchievementCode.CaughtTenRegressions, totalPeaks >= 10, totalPeaks, 10),

            // Efficient-streak achievements.
            Make(AchievementCode.EfficientWeek, efficientWeek, efficientWeek ? 1 : 0, 1),
            Make(AchievementCode.EfficientMonth, efficientMonth, efficientMonth ? 1 : 0, 1),

            // Memory discipline (walks per-project history).
            Make(
                AchievementCode.MemoryDisciplined,
                memoryDisciplined,
                memoryDisciplined ? 1 : 0,
                1),
        };

        // Visibility filter: achievements whose dependencies aren't yet unlocked stay hidden.
        var unlockedCodes = new HashSet<AchievementCode>();
        // The full unlocked set is built before any visibility check, so the order of the list
        // above does not affect which achievements are hidden.
        foreach (var a in achievements)
        {
            if (a.IsUnlocked)
            {
                unlockedCodes.Add(a.Code);
            }
        }

        var visibleAchievements = new List<Achievement>(achievements.Count);
        foreach (var a in achievements)
        {
            if (Dallazo.Core.Stats.AchievementChain.IsVisible(a.Code, unlockedCodes))
            {
                visibleAchievements.Add(a);
            }
        }

        return new AchievementBoard(visibleAchievements);
    }

    private static Achievement Make(AchievementCode code, bool unlocked, long current, long target)
    {
        // A non-positive target is replaced by 1, so the division below never divides by zero.
        if (target <= 0)
        {
            target = 1;
        }

        // Clamp `current` to the target once the achievement is unlocked.
        var coercedCurrent =
            (unlocked && current > target)
                ? target
                : current;

        // Progress is a fraction between 0 and 1. For example, 45 sessions against 100 gives 0.45,
        // and a negative current gives 0.
        var progress = unlocked
            ? 1.0
            : Math.Clamp((double)current / target, 0.0, 1.0);
        return new Achievement(
            Code: code,
            IsUnlocked: unlocked,
            Progress: progress,
            Current: coercedCurrent,
            Target: target,
            UnlockedAt: null);
    }

    /// <summary>
    /// True iff there is at least one project with a run in the last `[daysBack]` days
    /// whose runs in that window are all under 30% CPU. We walk the already-grouped
    /// per-project history that the caller passes in (avoids re-querying SessionStore).
    /// </summary>
    private static bool ScanEfficientWindow(
        Dictionary<Guid, List<Dallazo.Core.Sessions.PersistedSession>> perProjectHistory,
        DateTime todayLocal,
        int daysBack)
    {
        // Iterate every project — short-circuit on the first success.
        var windowStart = todayLocal.AddDays(-daysBack);
        foreach (var history in perProjectHistory.Values)
        {
            var hasRecentRun = false;
            var allSilent = true;
            foreach (var s in history)
            {
                // Sessions without CPU data neither prove recent activity nor break the condition.
                if (s.Aggregates is not { AvgCpuPercent: { } avgCpu })
                {
                    continue;
                }

                var localDay = s.StartedAt.ToLocalTime().Date;
                if (localDay < windowStart)
                {
                    continue;
                }

                hasRecentRun = true;
                // A single run at or above 30% disqualifies that project. Another project can
                // still satisfy the check.
                if (avgCpu >= OutcomeStats.LowCpuThresholdPercent)
                {
                    allSilent = false;
                    break;
                }
            }

            if (hasRecentRun && allSilent)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// This is true when some project has five runs with peak-memory data that stay below the
    /// threshold before any run with data reaches it. Runs without peak-memory data are skipped and
    /// do not break the count. The threshold is 200 × 1024 × 1024 = 209,715,200 bytes.
    /// </summary>
    private static bool ScanMemoryDisciplined(
        Dictionary<Guid, List<Dallazo.Core.Sessions.PersistedSession>> perProjectHistory)
    {
        // Walk each project's session list. Stop at the first miss.
        const long threshold = 200L * 1024 * 1024; // 200 MB (peak must stay below)

        foreach (var history in perProjectHistory.Values)
        {
            var consecutiveQualifying = 0;
            var brokenByMiss = false;
            foreach (var s in history)
            {
                if (s.Aggregates is not { PeakMemoryBytes: { } peakMem })
                {
                    continue;
                }

                // A reading at the threshold counts as a miss, because the peak must stay strictly
                // below it.
                if (peakMem >= threshold)
                {
                    brokenByMiss = true;
                    break;
                }

                consecutiveQualifying++;
                // The walk stops once five runs qualify, so later runs of that project cannot undo
                // the result.
                if (consecutiveQualifying >= 5)
                {
                    break;
                }
            }

            if (!brokenByMiss && consecutiveQualifying >= 5)
            {
                return true;
            }
        }

        return false;
    }
}
