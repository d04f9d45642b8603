/*
 * Seven notification kinds; AchievementUnlocked is zero and so the default value.
 */
namespace Dallazo.Core.Notifications;

public enum NotificationKind
{
    AchievementUnlocked,
    ResourcePeak,
    AnomalySpike,
    AnomalyDrift,
    AnomalyRegression,
    AnomalyLaunch,
    UpdateAvailable,
}
