namespace Dallazo.Core.Models;

public sealed record ProjectTrend(TrendBucket Bucket, IReadOnlyList<TrendPoint> Points);
