/*
 * Immutable capture tied to a session by id, recording the metric, value and threshold that
 * triggered it, how many seconds it held, and its payload.
 */
namespace Dallazo.Core.Models;

public sealed record PeakSnapshot(
    Guid Id,
    Guid SessionId,
    DateTimeOffset CapturedAt,
    PeakTriggerMetric TriggerMetric,
    double TriggerValue,
    double TriggerThreshold,
    int HeldSeconds,
    PeakSnapshotPayload Payload);
