namespace Dallazo.Core.Models;

public sealed record LongTermSpikeTrend(
    int WindowDays,
    int DaysCovered,
    int TotalSpikes,
    double SpikesPerDayStart,
    double SpikesPerDayEnd,
    LongTermTrendDirection Direction);
