/*
 * Trend granularity per session, per hour or per day; Session is the default.
 */
namespace Dallazo.Core.Models;

public enum TrendBucket
{
    Session,
    Hourly,
    Daily,
}
