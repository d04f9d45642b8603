/*
 * Values run Baseline -3, Unavailable -2, Collecting -1, then 0 to 2, so numeric order differs
 * from declared order; the default is Stable.
 */
namespace Dallazo.Core.Models;

public enum ProjectHealthStatus
{
    Unavailable = -2,
    Baseline = -3,
    Collecting = -1,
    Stable = 0,
    Watch = 1,
    Regression = 2,
}
