using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.Sessions;

/// <summary>
/// Core default: live anomaly detection is a Pro feature, registered by AddDallazoPro. This
/// detector observes nothing.
/// </summary>
public sealed class NoopAnomalyDetectorFactory : IAnomalyDetectorFactory
{
    public IAnomalyDetector CreateForSession(Guid sessionId, Guid projectId) => Detector.Instance;

    private sealed class Detector : IAnomalyDetector
    {
        public static readonly Detector Instance = new();

        public IReadOnlyList<Anomaly> Observe(ResourceSnapshot snapshot, bool isLaunchPhase) => Array.Empty<Anomaly>();

        public void OnLaunchPhaseEnded()
        {
        }
    }
}
