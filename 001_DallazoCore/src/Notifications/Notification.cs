namespace Dallazo.Core.Notifications;

/// <summary>
/// A single immutable UI notification. The fields after <c>IsRead</c> are
/// optional parameters with defaults.
/// </summary>
public sealed record Notification(
    Guid                 Id,
    NotificationKind     Kind,
    string               Title,
    string               Message,
    DateTimeOffset       CreatedAt,
    bool                 IsRead,
    Guid?                ProjectId        = null,
    Guid?                SessionId        = null,
    int?                 AchievementCode  = null,
    string               ProjectName      = "",
    int?                 MetricHint       = null,
    int                  OccurrenceCount  = 1,
    DateTimeOffset?      FirstOccurrenceAt = null,
    double?              PeakObservedValue = null,
    double?              AverageHeldSeconds = null);
