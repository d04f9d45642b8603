/*
 * Declares an immutable record describing one anomaly measured in a session of a project.
 */
namespace Dallazo.Core.Models;

/// <summary>
/// Records compare by value across all fields; BaselineValue is the only nullable one.
/// </summary>
public sealed record Anomaly(
    Guid Id,
    Guid SessionId,
    Guid ProjectId,
    AnomalyKind Kind,
    AnomalyMetric Metric,
    DateTimeOffset CapturedAt,
    AnomalySeverity Severity,
    double Score,
    double ObservedValue,
    double? BaselineValue,
    string ComparisonText,
    string PayloadJson);
