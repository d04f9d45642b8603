/*
 * Counts metrics by verdict, and Total sums all four counts.
 */
namespace Dallazo.Core.Models;

public sealed record VerdictRollup(int StableCount, int WatchCount, int RegressionCount, int IgnoredCount)
{
    public int Total => StableCount + WatchCount + RegressionCount + IgnoredCount;
    /// <summary>
    /// Ignored metrics are left out, so a rollup whose metrics are all ignored reports false.
    /// </summary>
    public bool HasScoredMetrics => StableCount + WatchCount + RegressionCount > 0;
}
