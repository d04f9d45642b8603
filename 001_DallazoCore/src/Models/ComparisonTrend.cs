/*
 * Insufficient is -1, so default(ComparisonTrend) is Stable, not Insufficient.
 */
namespace Dallazo.Core.Models;

public enum ComparisonTrend
{
    Insufficient = -1,
    Stable = 0,
    Improving = 1,
    Regressing = 2,
}
